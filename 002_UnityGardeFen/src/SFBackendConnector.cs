/*
 * Fetches the variations that changed since the last sync from the back end's init endpoint,
 * merges them into the ones already stored in SFLocalCache and hands the full list to the
 * callback. Init builds a JSON request from the cached user id, session id and most recent update
 * time. It then drives the SyncVariations coroutine either through SFManager's coroutine runner
 * or, when isAsync is false, by stepping it in a loop on the calling thread. The response's ids
 * are written back to the cache, the manifest is merged and saved, and the newest updatedAt
 * becomes the next request's since value. Failures and timeouts reach the same callback with an
 * error entry and an empty list.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace UnityGardeFen
{
	/// <summary>
	/// Singleton that syncs the variations with the backend and keeps the device's copy in
	/// SFLocalCache.
	/// </summary>
	internal class SFBackendConnector
	{
		public delegate void BackendInitCompleted( List<SFVariation> results, Hashtable additionalData );
		/// <summary>
		/// Must be set before Init, because both the success path and InitFailed call it directly.
		/// </summary>
		public BackendInitCompleted callback;

		public string backendUrl = "";
		public bool isAsync = true;
		public bool skipCache = false;

		private static readonly SFBackendConnector instance;

		private SFBackendConnector(){}

		static SFBackendConnector()
		{
			instance = new SFBackendConnector();
		}

		public static SFBackendConnector Instance {
			get {
				return instance;
			}
		}

		public void Init( string applicationId, string applicationKey, int timeout )
		{
			SFLocalCache cache = SFLocalCache.Instance;
			if( skipCache )
			{
				// Everything is fetched again
				cache.CleanData();
			}

			// The "o" round-trip format keeps the offset in the since value, which the server
			// compares with each variation's updatedAt.
			Hashtable request = new Hashtable{
				{ "applicationId", applicationId },
				{ "applicationKey", applicationKey },
				{ "userId", cache.UserId },
				{ "sessionId", cache.BackendSessionId },
				{ "since", cache.MostRecentUpdate.ToString( "o" ) }
			};
			IEnumerator routine = SyncVariations( MiniJSON.JsonEncode( request ), timeout );

			if( isAsync )
			{
				SFManager.Instance.StartCoroutine( routine );
				return;
			}

			// In synchronous mode each MoveNext runs the coroutine to its next yield, and the 1 ms
			// sleep spaces out the checks on the request until it finishes or times out.
			while( routine.MoveNext() )
			{
				System.Threading.Thread.Sleep( 1 );
			}
		}

		private IEnumerator SyncVariations( string request, int timeout )
		{
			Dictionary<string,string> headers = new Dictionary<string, string>{ { "Content-Type", "application/json" } };
			WWW www = new WWW( backendUrl + "init", Encoding.UTF8.GetBytes( request ), headers );
			DateTime started = SFDateTime.UtcNow;
			// The timeout is counted in seconds from the creation of the request and checked once
			// per step. For example, with a timeout of 10, the first step after more than 10 s
			// stops the sync.
			while( !www.isDone )
			{
				if( ( SFDateTime.UtcNow - started ).TotalSeconds > timeout )
				{
					InitFailed( "Backend timeout after " + timeout + "s" );
					yield break;
				}
				yield return null;
			}

			// Decoding comes before the error check so that an error body that is JSON can still
			// supply the server's message.
			Hashtable response = MiniJSON.JsonDecode( www.text ) as Hashtable;
			if( www.error != null || response == null )
			{
				// The server's own text where it sent one
				bool hasMessage = response != null && response["error"] is string;
				// The server's error text is used first, then the transport error. When both are
				// missing, meaning the body was not a JSON object, a fixed message is used.
				InitFailed( hasMessage ? response["error"] as string : ( www.error ?? "Invalid backend response" ) );
				yield break;
			}

			SFLocalCache cache = SFLocalCache.Instance;
			cache.SetUserId( response["userId"] as string );
			cache.SetBackendSessionId( response["sessionId"] as string );
			cache.SetBackendUsername( response["username"] as string );

			Hashtable serverVariations = new Hashtable();
			DateTime mostRecentUpdate = cache.MostRecentUpdate;
			// A missing variations list counts as empty, so the ids and sync time are still saved.
			foreach( Hashtable variation in ( response["variations"] as ArrayList ) ?? new ArrayList() )
			{
				serverVariations[variation["objectId"]] = variation;
				// Times are read as UTC, and the newest one seen, or the stored one if none is
				// newer, is kept. For example, stored 10:00 with updates at 09:00 and 11:00 gives
				// 11:00.
				DateTime updatedAt = DateTime.Parse( variation["updatedAt"] as string, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal );
				if( updatedAt > mostRecentUpdate )
				{
					mostRecentUpdate = updatedAt;
				}
			}

			// Returns every stored variation, not just the ones in this response.
			List<SFVariation> variations = MergeAndSaveLatestVariations( serverVariations );
			cache.SetMostRecentUpdate( mostRecentUpdate );
			cache.SetLastSyncTime( SFDateTime.UtcNow );

			callback( variations, new Hashtable{ { "userId", cache.UserId } } );
		}

		private void InitFailed( string errorMessage )
		{
			SFDebug.LogWarning( "[SFBackendConnector] Init failed: " + errorMessage );
			callback( new List<SFVariation>(), new Hashtable{ { "error", true }, { "errorMessage", errorMessage } } );
		}

		// Puts the server's variations over the stored ones with the same objectId, saves the result
		// and returns a variation for each entry
		public List<SFVariation> MergeAndSaveLatestVariations( Hashtable serverVariations )
		{
			// Entries are keyed by objectId, so a server entry replaces the stored one whole and
			// stored entries absent from the response are kept.
			Hashtable manifest = SFLocalCache.Instance.StoredManifestData ?? new Hashtable();
			foreach( DictionaryEntry entry in serverVariations )
			{
				manifest[entry.Key] = entry.Value;
			}
			SFLocalCache.Instance.SetManifestData( manifest );

			List<SFVariation> variations = new List<SFVariation>();
			// Hashtable order is not defined, so the list follows neither the server's order nor
			// the stored order.
			foreach( Hashtable storedVariation in manifest.Values )
			{
				variations.Add( new SFVariation( storedVariation ) );
			}
			return variations;
		}
	}
}
