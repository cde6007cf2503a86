/*
 * Runs the experiment client as a lazily created MonoBehaviour singleton on a GameObject that
 * survives scene loads. Init applies options, loads cached variations through the backend
 * connector, moves the state to INIT_BACKEND and starts the backend request;
 * backendConnectionInitalised then replaces the experiment tables on success, starts analytics,
 * sets INIT or ERROR and calls initCallback. initExperiment resolves a variation in a fixed order
 * of winner, sampling check, running variation, then saved or weighted random choice, and
 * getExperiment only returns winners or variations already started by initExperiment. Chosen
 * variations are persisted through SFLocalCache so a user keeps the same cohort.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityGardeFen
{
	public class SFManager : MonoBehaviour 
	{
		private static SFManager _instance;

		private static GameObject go; // For our coroutine

		private string userLanguage = null;

		private static readonly System.Random random = new System.Random();

		public delegate void InitCompleted( bool isError, Hashtable additionalData );
		/// <summary>
		/// Assign before the backend answers: it receives true plus a table with errorMessage on
		/// failure, or false plus an empty table on success.
		/// </summary>
		public InitCompleted initCallback;

		private int backendTimeout = 10;
		private bool isTransientVariations = false;
		private bool isPersistentDefaultCohorts = false;
		/// <summary>
		/// Chance that a first-time user is sampled; NextDouble is always below 1.0, so the default
		/// samples everyone.
		/// </summary>
		private float _sampleRate = 1.0f;
		private bool _isDebugMode = false;
		private bool isAsync = true;

		// experimentName / list of variations
		private Dictionary<string,List<SFVariation>> experiments = new Dictionary<string, List<SFVariation>>();
		/// <summary>
		/// Variations started by initExperiment, keyed by experiment name; setExperimentsCache
		/// leaves this table alone.
		/// </summary>
		private Dictionary<string,SFVariation> runningVariations = new Dictionary<string, SFVariation>();
		private Dictionary<string,SFVariation> winnerVariations = new Dictionary<string, SFVariation>();

		public enum STATE
		{
			// Error in init etc
			ERROR = -1,
			DEFAULT = 0,
			// Calling backend
			INIT_BACKEND = 1,
			// Backend responded
			INIT = 2
		}
		public STATE currentState { get; private set; }

		private SFManager()
		{}

		private float sampleRate
		{
			get { return _sampleRate; }
			set
			{
				// Both bounds are exclusive: 0.25 is accepted, while 0 or 1.0 is logged and
				// ignored, leaving the previous rate.
				if( value >= 1.0f || value <= 0.0f )
				{
					SFDebug.LogAlways( "[SFManager] Warning, sample rate has to be  0 < sampleRate < 1" );
					return;
				}

				_sampleRate = value;
			}
		}

		private bool isDebugMode
		{
			get { return _isDebugMode; }
			set
			{
				_isDebugMode = value;
				SFDebug.isLogEnabled = _isDebugMode;
			}
		}

		public static SFManager Instance
		{
			get
			{
				if( _instance == null )
				{
					go = new GameObject();
					go.name = "GardeFen";
					_instance = go.AddComponent<SFManager>();
					DontDestroyOnLoad( go );
					_instance.currentState = STATE.DEFAULT;

					// The manager is now ready to init
					// Let's set a few more static things used by other parts
					// of the library

					// plugin version
					SFGoogleUA.AppVersion = "0.2.9";

					// Whether we're running in a WebPlayer
					SFGoogleUA.IsWebPlayer = Application.isWebPlayer;
				}

				return _instance;
			}
		}

		public static void Init( string applicationId, string applicationKey )
		{
			Init( applicationId, applicationKey, new Hashtable() );
		}

		public static void Init( string applicationId, string applicationKey, Hashtable options )
		{
			// Options are applied before the state check, so a repeated Init still changes
			// settings even though it returns without reconnecting.
			SFManager inst = Instance;
			inst.InitManagerFromOptions( options );
			
			if( inst.currentState != STATE.DEFAULT )
			{
				SFDebug.LogWarning( "[SFManager Init] Warning, plugin inconsistent state! (" + inst.currentState + ")" );
				return;
			}

			// Cached variations are loaded first so initExperiment can serve them while the
			// backend request is pending.
			inst.loadStoredManifest();
			SFBackendConnector.Instance.callback = new SFBackendConnector.BackendInitCompleted( inst.backendConnectionInitalised );
			
			// Set before the request starts, so a callback that runs during that call leaves INIT
			// or ERROR in place rather than being overwritten.
			inst.currentState = STATE.INIT_BACKEND;
			SFBackendConnector.Instance.Init( applicationId, applicationKey, inst.backendTimeout );
		}
		
		private void loadStoredManifest()
		{
			// load variations stored on disk
			// Sync will always overwrite everything

			// Merge selected experiments can be updated
			// non-blocking during load
			List<SFVariation> storedVariations = SFBackendConnector.Instance.MergeAndSaveLatestVariations( new Hashtable() ); // No server variations, merge with device's copy

			// Set the cached variations as local
			setExperimentsCache( storedVariations );
		}

		// Sets the local data to have the latest variations
		private void setExperimentsCache( List<SFVariation> newVariations )
		{
			experiments = new Dictionary<string, List<SFVariation>>();
			winnerVariations = new Dictionary<string, SFVariation>();
			foreach( SFVariation v in newVariations )
			{
				if( !experiments.ContainsKey( v.experimentName ) )
				{
					experiments.Add( v.experimentName, new List<SFVariation>() );
				}

				if( v.isWinner )
				{
					// With duplicate winners the later one replaces the earlier in the table and
					// in storage, e.g. A1 then A2 for one experiment leaves A2.
					if( winnerVariations.ContainsKey( v.experimentName ) )
					{
						SFDebug.LogWarning( "[SFManager] Warning, duplicated winners for " + v.experimentName );
					}

					winnerVariations[v.experimentName] = v;
					SaveVariation( v );
				}

				experiments[v.experimentName].Add( v );
			}
		}

		private void backendConnectionInitalised( List<SFVariation> results, Hashtable additionalData )
		{
			// Only an "error" entry equal to true marks failure; a table without it counts as
			// success.
			bool isError = additionalData.ContainsKey( "error" ) && (bool)additionalData["error"] == true;
			
			if( !isError )
			{
				setExperimentsCache( results );
			} 

			SFDebug.LogWarning( "[SFManager] Backend connection initialised, success? : " + !isError);
	
			string receivedUserId = additionalData["userId"] as string;
			// Start the Google Service
			SFGoogleUA.Init(SFLocalCache.Instance.BackendUsername, StartCoroutine);

			// Analytics has already started in both outcomes; on failure the callback runs while
			// the state is still INIT_BACKEND, whereas on success INIT is set first.
			if( isError )
			{
				if( initCallback != null )
					initCallback( true, new Hashtable{{"errorMessage", additionalData["errorMessage"]}} );
				
				currentState = STATE.ERROR;
				return;
			}

			currentState = STATE.INIT;
			if( initCallback != null )
				initCallback( false, new Hashtable() );
		}
		
		// Act 
		public SFVariation initExperiment( string experimentName )
		{
			SFDebug.LogWarning( "[SFManager] Retrieving variation for: " + experimentName );

			// Winners bypass sampling and are returned unstarted, so they send no tracking.
			if( winnerVariations.ContainsKey( experimentName ) )
			{
				return winnerVariations[experimentName];
			}

			if( !IsSampledUser() )
			{
				return null;
			}

			if( !experiments.ContainsKey( experimentName ) )
			{
				SFDebug.LogWarning( "[SFManager] No experiment data for: " + experimentName);
				if( currentState == STATE.ERROR )
				{
					SFDebug.LogWarning( "[SFManager] Backend Error" );
					// Backend error send default values if wanted
					if( isPersistentDefaultCohorts )
					{
						// Generate data and save it for this experiment so values are always
						// the same

						// inits a "blank" default variation
						SFVariation newVariation = SFVariation.OfflineVariationMock(experimentName);
						// The mock is saved but null is still returned; once the backend answers,
						// selectVariation finds it and initExperiment keeps returning null for it.
						SaveVariation( newVariation );
					}
						
				}
				
				return null;
			}

			// A repeat call restarts the running variation's timer and sends another start event
			// instead of choosing again.
			if( runningVariations.ContainsKey( experimentName ) )
			{
				// reInit the current experiment
				SFDebug.LogWarning( "[SFManager] ReInit variation, are you sure? It'll restart your timings" );

				SFVariation existingVariation = runningVariations[experimentName];
				existingVariation.startVariation( userLanguage );

				return existingVariation;
			}

			SFVariation variation = selectVariation( experimentName );
			if( variation == null )
			{
				SFDebug.LogWarning( "[SFManager] Warning, no variation found" );

				return null;
			}

			// A saved offline mock is only returned by selectVariation when persistent default
			// cohorts are on, and is withheld here.
			if( variation.isOfflineVariation && isPersistentDefaultCohorts )
			{
				SFDebug.LogWarning( "[SFManager] Local variation is offline mock" );

				return null;
			}

			variation.startVariation( userLanguage );

			runningVariations[experimentName] = variation;

			return variation;
		}
		
		private SFVariation selectVariation( string experimentName )
		{
			// A choice stored earlier keeps the user in the same cohort across sessions; the
			// rebuilt copy carries only name, objectId, data and experiment name.
			SFVariation variation = FindSavedVariation( experimentName );
			
			// If persistent default cohorts are not set then reselect next time
			if( variation == null || (variation.isOfflineVariation && !isPersistentDefaultCohorts ) )
			{
				// Reached only after initExperiment has checked that experiments holds this name,
				// since the lookup inside indexes it directly.
				SFVariation selectedVariation = SelectVariationForExperiment( experimentName );
				if( selectedVariation != null )
				{
					SaveVariation( selectedVariation );
				}
				return selectedVariation;
			}
			
			// This was a saved variation
			return variation;
		}

		public SFVariation getExperiment( string experimentName )
		{
			SFDebug.LogWarning( "[SFManager] Retrieving variation for: " + experimentName );

			if( winnerVariations.ContainsKey( experimentName ) )
			{
				return winnerVariations[experimentName];
			}

			if( !IsSampledUser() )
			{
				return null;
			}

			// Nothing is started here, so a non-winning experiment needs an earlier initExperiment
			// call.
			if( !runningVariations.ContainsKey( experimentName ) )
			{
				SFDebug.LogWarning( "[SFManager] Warning, no running variation for: " + experimentName );
				return null;
			}

			return runningVariations[experimentName];
		}

		private void InitManagerFromOptions( Hashtable options )
		{
			// Each option is applied only if present with the expected boxed type; anything else
			// is silently skipped.
			if( options == null || options.Count == 0 )
			{
				// No options
				return;
			}

			// Set SFManager variables
			if( options.ContainsKey( "isTransientVariation" ) && options["isTransientVariation"] is bool )
			{
				isTransientVariations = Convert.ToBoolean( options["isTransientVariation"] );
			}
			
			if( options.ContainsKey( "userLanguage" ) && options["userLanguage"] is string )
			{
				string language = options["userLanguage"] as string;
				
				userLanguage = String.IsNullOrEmpty( language ) ? null : language; 
			}
			
			if( options.ContainsKey( "isDebug" ) && options["isDebug"] is bool )
			{
				isDebugMode = Convert.ToBoolean( options["isDebug"] );
			}
			
			if( options.ContainsKey( "isAsync" ) && options["isAsync"] is bool )
			{
				isAsync = Convert.ToBoolean( options["isAsync"] );
				SFBackendConnector.Instance.isAsync = isAsync;
			}
			
			if( options.ContainsKey( "backendUrl" ) && options["backendUrl"] is string )
			{
				SFBackendConnector.Instance.backendUrl = options["backendUrl"] as string;
			}
			
			if( options.ContainsKey( "analyticsUrl" ) && options["analyticsUrl"] is string )
			{
				SFGoogleUA.CollectUrl = options["analyticsUrl"] as string;
			}
			
			if( options.ContainsKey( "skipCache" ) && options["skipCache"] is bool )
			{
				SFBackendConnector.Instance.skipCache = Convert.ToBoolean( options["skipCache"] );
			}
			
			if( options.ContainsKey( "isPersistentDefaultCohorts" ) && options["isPersistentDefaultCohorts"] is bool )
			{
				isPersistentDefaultCohorts = Convert.ToBoolean( options["isPersistentDefaultCohorts"] );
			}

			// A boxed long or string is skipped, and zero or negative values keep the default of
			// 10.
			if( options.ContainsKey( "backendTimeout" ) && options["backendTimeout"] is int )
			{
				int timeout = Convert.ToInt32( options["backendTimeout"] );
				if( timeout <= 0 )
				{
					SFDebug.LogAlways( "[SFManager] Warning, timeout below 0" );
					// Just leave default
				} else {
					backendTimeout = timeout;
				}
			}
			
			// A boxed double such as 0.25 rather than 0.25f fails this check and is ignored.
			if( options.ContainsKey( "sampleRate" ) && options["sampleRate"] is float )
			{
				sampleRate = Convert.ToSingle( options["sampleRate"] );
			}
		}

		private bool IsSampledUser()
		{
			if( isTransientVariations )
			{
				return true;
			}

			if( SFLocalCache.Instance.IsTestedForSample )
			{
				return SFLocalCache.Instance.IsSampledUser;
			}

			// The first roll is saved: with a rate of 0.25 and a roll of 0.4 the user is stored as
			// not sampled, and later calls return false without rolling.
			bool isSampled = random.NextDouble() < _sampleRate;
			SFLocalCache.Instance.SetSampledUser( isSampled );

			return isSampled;
		}
		
		#region variationSaveLoad
		
		private void SaveVariation( SFVariation variation )
		{
			Hashtable save = variation.ToHashtable();
			SFLocalCache.Instance.SetVariationData( save, variation.experimentName );
		}

		private SFVariation FindSavedVariation( string experimentName )
		{
			if( isTransientVariations)
			{
				return null;
			}

			Hashtable savedVariation = SFLocalCache.Instance.GetVariationDataForExperiment( experimentName );
			if( savedVariation == null ) return null;
			
			SFVariation variation = new SFVariation(){
					name = savedVariation["name"] as string,
					objectId = savedVariation["objectId"] as string,
					variationData = savedVariation["data"] as Hashtable,
					experimentName = experimentName
			};
			return variation;
		}

		private SFVariation SelectVariationForExperiment( string experimentName )
		{
			List<SFVariation> experimentVariations = experiments[experimentName];
			// Weighted draw over non-deleted variations: sum their frequencies, take r in [0,
			// total), then walk the list until the running sum reaches r. With 0.2, 0.5 (deleted)
			// and 0.3 the total is 0.5; r = 0.3 passes 0.2, skips the deleted one and stops at 0.5
			// on the third.
			float maxWeight = 0.0f;
			foreach( SFVariation v in experimentVariations )
			{
				if( v.isDeleted )
				{
					continue;
				}

				maxWeight += v.frequency;
			}

			double r = random.NextDouble() * maxWeight;
			maxWeight = 0.0f;

			SFVariation winner = null;
			foreach( SFVariation v in experimentVariations )
			{
				if( v.isDeleted )
				{
					continue;
				}

				maxWeight += v.frequency;
				// With >= and all weights 0, r is 0 and the first non-deleted variation wins; null
				// comes back only if the list has none left.
				if( maxWeight >= r )
				{
					winner = v;
					break;
				}
			}

			SFDebug.LogWarning( "[SFManager] SelectVariationForExperiment, r: " + r + ", variation: " + winner );
			return winner;
		}
		#endregion

	}
}
