/*
 * Keeps the SDK's per-device state in Unity PlayerPrefs behind one shared instance: sync and
 * update times, the JSON manifest, backend user and session values, the sampling decision, the
 * analytics client id and per-experiment variation data. Each setter writes one key and flushes
 * PlayerPrefs at once. With isCacheEnabled false, getters return fixed defaults and setters write
 * nothing, so callers see an empty cache without touching storage.
 */
using UnityEngine;
using System;
using System.Collections;

namespace UnityGardeFen
{
	internal class SFLocalCache
	{
		// Keys for cache
		private const string LOCAL_MANIFEST = "__sf_manifes";
		private const string LATEST_UPDATE  = "__sf_mostRecentUpdate";
		private const string LATEST_SYNC    = "__sf_lastSynced";
		private const string IS_SAMPLED     = "__sf_sampleCohort";
		private const string GOOGLE_CID     = "__sf_cid";
		private const string BACKEND_USER_ID  	  = "__sf_uid";
		private const string BACKEND_SESSION_ID   = "__sf_b_session_id";
		private const string BACKEND_USERNAME     = "__sf_b_username";
		
		/// <summary>
		/// Built once in the static constructor; the private constructor stops other code from
		/// creating a second cache.
		/// </summary>
		private static readonly SFLocalCache instance;
		internal static bool isCacheEnabled = true; // Used for Testing only

		private SFLocalCache(){}
		
		static SFLocalCache() 
		{  
			instance = new SFLocalCache();  
		}
		
		public static SFLocalCache Instance {  
			get {  
				return instance;  
			}  
		}
		
		public DateTime LastSyncTime
		{
			get
			{
				if( !isCacheEnabled )
					return DateTime.MinValue;

				if( !HasKey( LATEST_SYNC ) )
					return DateTime.MinValue;

				// Stored as the text of DateTime.ToBinary, which keeps ticks and Kind;
				// DateTime.MinValue encodes as "0" and reads back as MinValue, matching the
				// missing-key result.
				long time = Convert.ToInt64( GetString( LATEST_SYNC ) );

				return DateTime.FromBinary( time );
			}
		}
		
		public void SetLastSyncTime( DateTime syncTime )
		{
			if( !isCacheEnabled )
				return;

			SetString( LATEST_SYNC, syncTime.ToBinary().ToString() );
			OptionalSave();
		}
		
		public DateTime MostRecentUpdate
		{
			get
			{
				if( !isCacheEnabled )
					return DateTime.MinValue;

				if( !HasKey( LATEST_UPDATE ) )
					return DateTime.MinValue;

				// Same encoding as LastSyncTime.
				long date = Convert.ToInt64( GetString( LATEST_UPDATE ) );
				return DateTime.FromBinary( date );
			}
		}
		
		public void SetMostRecentUpdate( DateTime updateTime )
		{
			if( !isCacheEnabled )
				return;

			SetString( LATEST_UPDATE, updateTime.ToBinary().ToString() );
			OptionalSave();
		}
		
		public Hashtable StoredManifestData
		{
			get
			{
				if( !isCacheEnabled )
					return new Hashtable();

				return (Hashtable)MiniJSON.JsonDecode( GetString( LOCAL_MANIFEST ) );
			}
		}

		public void SetManifestData( Hashtable newManifest )
		{
			if( !isCacheEnabled )
				return;

			SetString( LOCAL_MANIFEST, MiniJSON.JsonEncode( newManifest ) );
			OptionalSave();
		}
		
		public string UserId
		{
			get
			{
				if( !isCacheEnabled )
					return "";

				return GetString( BACKEND_USER_ID );
			}
		}

		public void SetUserId( string _uid )
		{   
			if( !isCacheEnabled )
				return;
			
			SetString( BACKEND_USER_ID, _uid );
			OptionalSave();
		}

		public string BackendSessionId
		{
			get
			{
				if( !isCacheEnabled )
					return "";

				return GetString( BACKEND_SESSION_ID );
			}
		}

		public void SetBackendSessionId( string _s_id )
		{
			if( !isCacheEnabled )
				return;

			SetString( BACKEND_SESSION_ID, _s_id );
			OptionalSave();
		}

		public void SetBackendUsername( string _s_username )
		{
			if( !isCacheEnabled )
				return;

			SetString( BACKEND_USERNAME, _s_username );
			OptionalSave();
		}

		public string BackendUsername
		{
			get
			{
				if( !isCacheEnabled )
					return "";

				return GetString( BACKEND_USERNAME );
			}
		}

		public bool IsTestedForSample
		{
			get
			{
				if( !isCacheEnabled )
					return false;

				// Only the key's presence matters: it records that the sampling roll has happened,
				// whatever its result.
				if( !HasKey( IS_SAMPLED ) )
					return false;

				return true;
			}
		}
		public bool IsSampledUser
		{
			get
			{
				if( !isCacheEnabled )
					return false;

				if( !IsTestedForSample )
					return false;

				int samplesAsInt = GetInt( IS_SAMPLED );
				return samplesAsInt != 0;
			}
		}
	    
		public void SetSampledUser( bool isSampled )
		{
			if( !isCacheEnabled )
				return;

			// Stored as 1 or 0; IsSampledUser treats any nonzero value as sampled.
			SetInt( IS_SAMPLED, isSampled ? 1 : 0 );
			OptionalSave();
		}
		public string GoogleCID
		{
			get
			{
				// A disabled cache returns a new random GUID on every read.
				if( !isCacheEnabled )
					return Guid.NewGuid().ToString();

				return GetString( GOOGLE_CID );
			}
		}
		public void SetGoogleCID( string cid )
		{
			if( !isCacheEnabled )
				return;

			SetString( GOOGLE_CID, cid );
			OptionalSave();
		}

		/// <summary>
		/// Each step goes through its normal setter, so it saves every time and does nothing while
		/// the cache is disabled; user id, client id, sampling result and saved experiment
		/// variations are kept.
		/// </summary>
		public void CleanData()
		{
			// manifest and sync times
			SetBackendSessionId( "" );
			SetBackendUsername( "" );
			SetLastSyncTime( DateTime.MinValue );
			SetManifestData( new Hashtable() );
			SetMostRecentUpdate( DateTime.MinValue );
		}
		
		// New experiments
		public void SetVariationData( Hashtable variationData, String experimentName )
		{
			if( !isCacheEnabled )
				return;

			SetString( KeyForExperimentData( experimentName ), MiniJSON.JsonEncode( variationData ) );
			OptionalSave();
		}
		
		public Hashtable GetVariationDataForExperiment( String experimentName )
		{
			if( !isCacheEnabled )
				return new Hashtable();

			// Missing data gives null, a disabled cache an empty table; FindSavedVariation in the
			// manager treats null as no saved choice.
			if( !HasKey( KeyForExperimentData( experimentName ) ) )
				return null;
			
			Hashtable variationData = (Hashtable)MiniJSON.JsonDecode( GetString( KeyForExperimentData( experimentName ) ) );
			// A null result is logged and returned as is, so FindSavedVariation treats it like a
			// missing entry.
			if( variationData == null ) 
			{
				SFDebug.LogWarning( "[SFManager] Error parsing saved variation!" );
				SFDebug.LogWarning( "[SFManager] Saved json:" + GetString( KeyForExperimentData( experimentName ) ) );
			}
			return variationData;
		}
		
		private String KeyForExperimentData( String experimentName )
		{
			// One key per experiment, e.g. "button" is stored under "__sf_experiment_data_button".
			return "__sf_experiment_data_" + experimentName;    
		}
		
		private void OptionalSave()
		{
			// All setters pass through here, so every write is flushed immediately.
			Save();
		}
		
		
		
		#region Wrappers for PlayerPrefs
		
		private bool HasKey( string key )
		{
			return PlayerPrefs.HasKey( key );
		}
		
		/// <summary>
		/// PlayerPrefs.GetString returns an empty string for a missing key, which is what the
		/// string getters hand back before anything is stored.
		/// </summary>
		private string GetString( string key )
		{
			return PlayerPrefs.GetString( key );
		}
		
		private int GetInt( string key )
		{
			// PlayerPrefs.GetInt returns 0 for a missing key.
			return PlayerPrefs.GetInt( key );
		}
	    
		private void SetString( string key, string value )
		{
			PlayerPrefs.SetString( key, value );
		}
	    
		private void SetInt( string key, int value )
		{
			PlayerPrefs.SetInt( key, value );
		}
		
		private void Save()
		{
			PlayerPrefs.Save();
		}
		
		#endregion
	}
}
