using System;
using System.Collections;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using UnityEngine;
using UnityGardeFen;
using Xunit;

// The plug-in keeps its state in statics and PlayerPrefs, as in a game
[assembly: CollectionBehavior( DisableTestParallelization = true )]

public class GardeFenTests : IDisposable
{
	private static readonly string[] speedVariations = { "speed-slow", "speed-normal", "speed-fast" };
	private readonly BackendStandIn backend;
	private readonly string url;
	private bool initError;
	private Hashtable initData;

	public GardeFenTests()
	{
		// Clears the cache left by the previous test. skipCache belongs to a static singleton and
		// would otherwise stay true after SkipCacheFetchesEverythingAgain.
		PlayerPrefs.DeleteAll();
		SFBackendConnector.Instance.skipCache = false;
		TcpListener freePort = new TcpListener( IPAddress.Loopback, 0 );
		freePort.Start();
		int port = ( (IPEndPoint)freePort.LocalEndpoint ).Port;
		freePort.Stop();
		backend = new BackendStandIn( port, (Hashtable)MiniJSON.JsonDecode( System.IO.File.ReadAllText( "experiments.json" ) ) );
		url = "http://127.0.0.1:" + port + "/";
	}

	public void Dispose()
	{
		backend.Stop();
	}

	// One start of the game: a new SFManager over the device's PlayerPrefs
	private SFManager Start( string applicationKey = "example-key", Hashtable options = null )
	{
		typeof( SFManager ).GetField( "_instance", BindingFlags.NonPublic | BindingFlags.Static ).SetValue( null, null );
		Hashtable allOptions = new Hashtable{ { "backendUrl", url }, { "analyticsUrl", url + "collect" } };
		// Caller options are laid over the defaults, so a test can also replace the backend URL.
		foreach( DictionaryEntry option in options ?? new Hashtable() )
			allOptions[option.Key] = option.Value;
		// Set before Init so that the outcome of this launch's sync is captured in initError and
		// initData.
		SFManager.Instance.initCallback = ( isError, data ) => { initError = isError; initData = data; };
		SFManager.Init( "example-app", applicationKey, allOptions );
		return SFManager.Instance;
	}

	private Hashtable Variation( string objectId )
	{
		return ( (ArrayList)backend.experiments["variations"] ).Cast<Hashtable>().First( v => (string)v["objectId"] == objectId );
	}

	// A change made on the dashboard now, after every sample date
	private void Update( string objectId, string field, object value )
	{
		Variation( objectId )[field] = value;
		Variation( objectId )["updatedAt"] = DateTime.UtcNow.ToString( "o" );
	}

	private void OnlyWeighted( string objectId )
	{
		foreach( string id in speedVariations )
			Update( id, "frequency", id == objectId ? 1.0 : 0.0 );
	}

	[Fact]
	public void InitSyncsAndCallsBack()
	{
		SFManager manager = Start();
		Assert.False( initError );
		Assert.Equal( SFManager.STATE.INIT, manager.currentState );
		Assert.Equal( 5, SFLocalCache.Instance.StoredManifestData.Count );
		Assert.Equal( "player_" + SFLocalCache.Instance.UserId, SFLocalCache.Instance.BackendUsername );
	}

	[Fact]
	public void WrongKeyCallsBackWithErrorAndTheCacheStillServes()
	{
		Start();
		SFManager manager = Start( "wrong-key" );
		Assert.True( initError );
		Assert.Equal( "Unknown applicationId or applicationKey", initData["errorMessage"] );
		Assert.Equal( SFManager.STATE.ERROR, manager.currentState );
		Assert.NotNull( manager.initExperiment( "speed" ) );
	}

	[Fact]
	public void InitExperimentPicksByWeightKeepsThePickAndReturnsTheWinner()
	{
		OnlyWeighted( "speed-fast" );
		Assert.Equal( "fast", Start().initExperiment( "speed" ).name );
		// The weights now favour slow, yet the second launch still gets fast, the pick stored on
		// the first launch.
		OnlyWeighted( "speed-slow" );
		SFManager manager = Start();
		Assert.Equal( "fast", manager.initExperiment( "speed" ).name );
		// color-blue is marked as the winner in the sample data, as
		// WinnerTakenBackBySyncIsNoLongerReturned relies on, and initExperiment returns it.
		Assert.True( manager.initExperiment( "color" ).isWinner );
	}

	[Fact]
	public void VariationDataIsLocalisedByUserLanguage()
	{
		OnlyWeighted( "speed-fast" );
		SFVariation variation = Start( options: new Hashtable{ { "userLanguage", "fr" } } ).initExperiment( "speed" );
		// Values are read from the fast variation with userLanguage set to fr; a field that is
		// absent returns the default passed in, here -1.
		Assert.Equal( 3.29f, variation.VariationData( "price" ).DataToFloat( 0 ) );
		Assert.Equal( 1.5f, variation.VariationData( "speed" ).DataToFloat( 0 ) );
		Assert.True( variation.VariationData( "hardMode" ).DataToBool() );
		Assert.Equal( -1f, variation.VariationData( "missing" ).DataToFloat( -1 ) );
	}

	[Fact]
	public void TrackingSendsHitsUntilTheVariationEnds()
	{
		OnlyWeighted( "speed-fast" );
		SFVariation variation = Start().initExperiment( "speed" );
		variation.trackGoal( "level_done" );
		variation.trackQuantifiedGoal( "coins", 3 );
		// Sent as 42 because of the rounding in GATrackTiming.
		variation.trackTime( "level_time", 42.4 );
		variation.endVariation();
		// Tracked after endVariation, so it must not appear among the hits.
		variation.trackGoal( "after_end" );

		string[] fields = { "t", "ec", "ea", "el", "ev", "utc", "utv", "utt", "utl" };
		// Expected order: a __start event from initExperiment, then each goal, then the timing
		// with the variation name as its label, then an __end event. The quantified goal carries 3
		// as its value.
		Assert.Equal( new[] { "event speed fast __start 1", "event speed fast level_done 1", "event speed fast coins 3",
			"timing speed level_time 42 fast", "event speed fast __end 1" },
			backend.hits.Select( hit => string.Join( " ", fields.Select( f => hit[f] ).Where( v => v != null ) ) ) );
		// Every hit carries the stored Google client id as cid and the back end's username as uid.
		Assert.All( backend.hits, hit => Assert.Equal( SFLocalCache.Instance.GoogleCID + " " + SFLocalCache.Instance.BackendUsername, hit["cid"] + " " + hit["uid"] ) );
	}

	[Fact]
	public void SampledOutPlayerGetsOnlyWinnersAndTheDrawIsKept()
	{
		// A tiny sample rate all but ensures the player is sampled out. speed gives null while the
		// color winner is still served, and the next launch without sampleRate keeps that draw.
		SFManager manager = Start( options: new Hashtable{ { "sampleRate", 0.000001f } } );
		Assert.Null( manager.initExperiment( "speed" ) );
		Assert.Equal( "blue", manager.initExperiment( "color" ).name );
		Assert.Null( Start().initExperiment( "speed" ) );
	}

	[Fact]
	public void TransientVariationIsPickedAgainAtEachStart()
	{
		Hashtable transient = new Hashtable{ { "isTransientVariation", true } };
		OnlyWeighted( "speed-fast" );
		Start( options: transient ).initExperiment( "speed" );
		OnlyWeighted( "speed-slow" );
		// Without the transient option the first pick would be kept, as
		// InitExperimentPicksByWeightKeepsThePickAndReturnsTheWinner shows.
		Assert.Equal( "slow", Start( options: transient ).initExperiment( "speed" ).name );
	}

	[Fact]
	public void SkipCacheFetchesEverythingAgain()
	{
		Start();
		( (ArrayList)backend.experiments["variations"] ).Remove( Variation( "speed-fast" ) );
		Start( options: new Hashtable{ { "skipCache", true } } );
		Assert.Equal( 4, SFLocalCache.Instance.StoredManifestData.Count );
	}

	[Fact]
	public void SyncFetchesOnlyWhatChangedSinceTheLastOne()
	{
		Start();
		// This edit leaves updatedAt unchanged, so the since filter keeps it out of the next sync,
		// while the Update below is sent.
		Variation( "speed-slow" )["name"] = "unsent";
		Update( "speed-normal", "name", "renamed" );
		Start();
		Hashtable manifest = SFLocalCache.Instance.StoredManifestData;
		Assert.Equal( "slow", ( (Hashtable)manifest["speed-slow"] )["name"] );
		Assert.Equal( "renamed", ( (Hashtable)manifest["speed-normal"] )["name"] );
	}

	[Fact]
	public void ExperimentWithEveryVariationDeletedGivesNull()
	{
		// Marks all three speed variations deleted, with updatedAt newer than any sync.
		foreach( string id in speedVariations )
			Update( id, "is_deleted", true );
		Assert.Null( Start().initExperiment( "speed" ) );
	}

	[Fact]
	public void WinnerTakenBackBySyncIsNoLongerReturned()
	{
		Start();
		// The sync replaces the stored color-blue entry, so the withdrawn winner flag affects both
		// initExperiment and getExperiment.
		Update( "color-blue", "is_winner", false );
		SFManager manager = Start();
		Assert.False( manager.initExperiment( "color" ).isWinner );
		Assert.False( manager.getExperiment( "color" ).isWinner );
	}

	[Fact]
	public void PersistentOfflineMockGivesNullOnceTheBackendAnswers()
	{
		Hashtable persistent = new Hashtable{ { "isPersistentDefaultCohorts", true } };
		// The wrong key makes the first sync fail, and with persistent default cohorts speed gives
		// null both then and after a successful sync. No analytics hit is sent at all.
		Assert.Null( Start( "wrong-key", persistent ).initExperiment( "speed" ) );
		Assert.Null( Start( options: persistent ).initExperiment( "speed" ) );
		Assert.Empty( backend.hits );
	}
}
