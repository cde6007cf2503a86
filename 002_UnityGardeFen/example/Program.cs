// The game's part: syncs with the back end, runs one experiment and tracks its goals.
// Run: dotnet run --project 002_UnityGardeFen/example -- <backendUrl> <applicationId> <applicationKey> <experiment> [language] [field...]
using System;
using System.Collections;
using UnityGardeFen;

public static class Program
{
	public static int Main( string[] args )
	{
		// Four arguments are required; the language and the field names after it are optional.
		if( args.Length < 4 )
		{
			Console.WriteLine( "usage: -- <backendUrl> <applicationId> <applicationKey> <experiment> [language] [field...]" );
			return 2;
		}

		string backendUrl = args[0];
		string experiment = args[3];
		// A Hashtable indexer gives null for a missing key, so this line prints an empty message
		// instead of throwing when there is no errorMessage.
		SFManager.Instance.initCallback = ( isError, data ) => Console.WriteLine( "init error: " + isError + ", errorMessage: " + data["errorMessage"] );
		// The analytics URL is the back end's URL with collect appended. An empty language is
		// passed when the fifth argument is absent.
		SFManager.Init( args[1], args[2], new Hashtable{
			{ "backendUrl", backendUrl },
			{ "analyticsUrl", backendUrl + "collect" },
			{ "isDebug", true },
			{ "userLanguage", args.Length > 4 ? args[4] : "" }
		} );
		Console.WriteLine( "state: " + SFManager.Instance.currentState );

		SFManager.Instance.initExperiment( experiment );
		SFVariation variation = SFManager.Instance.getExperiment( experiment );
		if( variation == null )
		{
			Console.WriteLine( "no variation for " + experiment );
			return 1;
		}

		Console.WriteLine( "variation: " + variation.name );
		// Field names start at the sixth argument, and each value is printed both as a float, with
		// 0 as the fallback, and as a bool.
		for( int i = 5; i < args.Length; i++ )
		{
			SFVariationHelper value = variation.VariationData( args[i] );
			Console.WriteLine( args[i] + ": " + value.DataToFloat( 0 ) + " / " + value.DataToBool() );
		}

		// Goals are tracked before endVariation closes the variation.
		variation.trackGoal( "level_done" );
		variation.trackQuantifiedGoal( "coins", 3 );
		variation.trackTime( "level_time", 42.5 );
		variation.endVariation();
		return 0;
	}
}
