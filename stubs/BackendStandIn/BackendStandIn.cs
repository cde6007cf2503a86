// Stand-in for the A/B-testing service's back end and for Google Analytics' collector, which this
// machine lacks. POST /init answers the plug-in's sync from an experiments file; POST /collect prints
// each hit on one line and keeps it. Run: dotnet run --project stubs/BackendStandIn -- <port> <experiments.json>
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

public class BackendStandIn
{
	// applicationId, applicationKey and the variations in the server's form
	public readonly Hashtable experiments;
	public readonly List<NameValueCollection> hits = new List<NameValueCollection>();
	private readonly HttpListener listener = new HttpListener();

	public BackendStandIn( int port, Hashtable experiments )
	{
		this.experiments = experiments;
		listener.Prefixes.Add( "http://127.0.0.1:" + port + "/" );
		listener.Start();
		listener.BeginGetContext( OnRequest, null );
	}

	public static void Main( string[] args )
	{
		new BackendStandIn( int.Parse( args[0] ), (Hashtable)MiniJSON.JsonDecode( File.ReadAllText( args[1] ) ) );
		Console.WriteLine( "Listening on http://127.0.0.1:" + args[0] + "/" );
		Thread.Sleep( Timeout.Infinite );
	}

	public void Stop()
	{
		listener.Close();
	}

	private void OnRequest( IAsyncResult result )
	{
		HttpListenerContext context;
		try
		{
			context = listener.EndGetContext( result );
		}
		catch( Exception )
		{
			return; // stopped
		}
		listener.BeginGetContext( OnRequest, null );

		string body = new StreamReader( context.Request.InputStream ).ReadToEnd();
		Hashtable answer = new Hashtable();
		int status = 200;
		lock( this )
		{
			if( context.Request.Url.AbsolutePath == "/init" )
				status = Init( body, answer );
			else if( context.Request.Url.AbsolutePath == "/collect" )
				Collect( body );
			else
				status = 404;
		}

		byte[] bytes = Encoding.UTF8.GetBytes( MiniJSON.JsonEncode( answer ) );
		context.Response.StatusCode = status;
		context.Response.ContentType = "application/json";
		context.Response.OutputStream.Write( bytes, 0, bytes.Length );
		context.Response.Close();
	}

	private int Init( string body, Hashtable answer )
	{
		Hashtable request = MiniJSON.JsonDecode( body ) as Hashtable ?? new Hashtable();
		if( !Equals( request["applicationId"], experiments["applicationId"] ) || !Equals( request["applicationKey"], experiments["applicationKey"] ) )
		{
			answer["error"] = "Unknown applicationId or applicationKey";
			return 401;
		}

		string userId = request["userId"] as string;
		if( String.IsNullOrEmpty( userId ) )
			userId = Guid.NewGuid().ToString( "N" );
		DateTime since = ParseDate( request["since"] as string ?? DateTime.MinValue.ToString( "o" ) );

		ArrayList variations = new ArrayList();
		foreach( Hashtable variation in (ArrayList)experiments["variations"] )
		{
			if( ParseDate( variation["updatedAt"] as string ) > since )
				variations.Add( variation );
		}

		answer["userId"] = userId;
		answer["sessionId"] = Guid.NewGuid().ToString( "N" );
		answer["username"] = "player_" + userId;
		answer["variations"] = variations;
		return 200;
	}

	/// <summary>
	/// Every hit is kept and answered with status 200 and an empty JSON object, whatever its
	/// fields; Google Analytics' collector answers with an image instead.
	/// </summary>
	private void Collect( string body )
	{
		NameValueCollection hit = HttpUtility.ParseQueryString( body );
		hits.Add( hit );
		StringBuilder line = new StringBuilder( "hit" );
		foreach( string key in new[] { "t", "ec", "ea", "el", "ev", "utc", "utv", "utt", "utl", "cid", "uid" } )
		{
			if( hit[key] != null )
				line.Append( " " + key + "=" + hit[key] );
		}
		Console.WriteLine( line );
	}

	private static DateTime ParseDate( string date )
	{
		return DateTime.Parse( date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal );
	}
}
