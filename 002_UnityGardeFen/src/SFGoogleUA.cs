/*
 * Builds Measurement Protocol hits for events and timings and POSTs each as a form body to
 * CollectUrl. Each hit is prefixed with the version, tracking id, client id, optional user id, app
 * version and data source. Hits tracked before Init has supplied a coroutine starter are queued
 * and sent, in order, when Init runs. The client id is created once and kept in SFLocalCache, so
 * hits from later runs share it.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace UnityGardeFen
{
	/// <summary>
	/// Sends goals and timings to Google Analytics as Measurement Protocol (v1) hits.
	/// </summary>
	internal static class SFGoogleUA
	{
		public delegate Coroutine CoroutineStarter( IEnumerator routine );

		// The Google Analytics property that receives the hits
		private const string TRACKING_ID = "UA-00000000-1";

		public static string AppVersion = "";
		public static bool IsWebPlayer = false;
		public static string CollectUrl = "https://www.google-analytics.com/collect";

		private static string userName = "";
		private static CoroutineStarter startCoroutine;
		// Hits tracked before Init, sent when it runs
		private static readonly List<string> pendingHits = new List<string>();

		public static void Init( string _userName, CoroutineStarter _startCoroutine )
		{
			userName = _userName;
			startCoroutine = _startCoroutine;

			// Each queued hit is handed to the new starter, and the queue is then emptied.
			foreach( string hit in pendingHits )
			{
				startCoroutine( SendHit( hit ) );
			}
			pendingHits.Clear();
		}

		public static void GATrackEvent( string category, string action, string label, int value )
		{
			Track( "t=event&ec=" + Escape( category ) + "&ea=" + Escape( action ) + "&el=" + Escape( label ) + "&ev=" + value );
		}

		public static void GATrackTiming( string category, double time, string variable, string label )
		{
			// Timing values are rounded to whole units using Math.Round's default
			// round-half-to-even, so 42.4 is sent as 42 and 42.5 is also sent as 42.
			Track( "t=timing&utc=" + Escape( category ) + "&utv=" + Escape( variable ) + "&utt=" + (long)Math.Round( time ) + "&utl=" + Escape( label ) );
		}

		private static void Track( string hit )
		{
			if( startCoroutine == null )
			{
				pendingHits.Add( hit );
				return;
			}

			startCoroutine( SendHit( hit ) );
		}

		private static IEnumerator SendHit( string hit )
		{
			string cid = SFLocalCache.Instance.GoogleCID;
			if( String.IsNullOrEmpty( cid ) )
			{
				// The client id is made when the first hit is sent, not at Init, and is saved for
				// all later hits.
				cid = Guid.NewGuid().ToString();
				SFLocalCache.Instance.SetGoogleCID( cid );
			}

			string payload = "v=1&tid=" + TRACKING_ID + "&cid=" + Escape( cid )
				+ ( String.IsNullOrEmpty( userName ) ? "" : "&uid=" + Escape( userName ) )
				+ "&av=" + Escape( AppVersion ) + "&ds=" + ( IsWebPlayer ? "web" : "app" ) + "&" + hit;
			Dictionary<string,string> headers = new Dictionary<string, string>{ { "Content-Type", "application/x-www-form-urlencoded" } };
			WWW www = new WWW( CollectUrl, Encoding.UTF8.GetBytes( payload ), headers );
			yield return www;

			if( www.error != null )
			{
				SFDebug.LogWarning( "[SFGoogleUA] Hit not sent: " + www.error );
			}
		}

		private static string Escape( string value )
		{
			// Null is sent as an empty value, since Uri.EscapeDataString throws on null.
			return Uri.EscapeDataString( value ?? "" );
		}
	}
}
