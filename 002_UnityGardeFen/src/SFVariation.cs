/*
 * Holds one experiment variation: its field data, weight and winner or deleted flags, built from a
 * decoded Hashtable, rebuilt by the manager from storage or made as an offline mock, and turned
 * back into a Hashtable by ToHashtable for saving. startVariation optionally localises the data,
 * records a start time and sends a start event; goal and timing calls reach SFGoogleUA only while
 * a start time is set and the variation is neither a winner nor marked doNotTrack, and
 * endVariation sends an end event and clears the start time. SFVariationHelper wraps one field's
 * text for conversion to bool or float.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace UnityGardeFen
{

	public class SFVariation 
	{
		private const string VARIATION_START_EVENT = "__start";
		private const string VARIATION_END_EVENT = "__end";
		private const string VARIATION_LOCALISATION_PREFIX = "__sf_localised_";
		private const string OFFLINE_VARIATION_ID = "offlineVariation";

		/// <summary>
		/// When true, startVariation leaves startTime unset and every tracking call returns early.
		/// </summary>
		internal bool doNotTrack = false;
		internal bool isDeleted = false;
		internal bool isWinner = false;
		internal float frequency = 0.0f;

		private DateTime startTime = DateTime.MinValue;
		private bool isLocalised = false;
		private string debugString = "";
		private static int VARIATION_LOCALISATION_PREFIX_LENGHT = VARIATION_LOCALISATION_PREFIX.Length;

		public string experimentName { get; internal set; }
	    public string name { get; internal set; }

		//internal, for dashboard changes only
		internal string objectId { get; set; }
		internal Hashtable variationData { get; set; }

		/// <summary>
		/// Should hold the initial variation data for the key and be overridable on the dashboard.
		/// </summary>
		internal SFVariation()
		{
			// Meta only
		}

		internal SFVariation( Hashtable storedData )
		{
			variationData = storedData.Contains( "data" ) ? storedData["data"] as Hashtable : new Hashtable();
			objectId = storedData.Contains( "objectId" ) ? storedData["objectId"] as string : "";
			name = storedData.Contains( "name" ) ? storedData["name"] as string : "";
			experimentName = storedData.Contains( "experimentName" ) ? storedData["experimentName"] as string : "";
			isDeleted = storedData.Contains( "is_deleted" ) ? Convert.ToBoolean( storedData["is_deleted"] ) : false;
			isWinner = storedData.Contains( "is_winner" ) ? Convert.ToBoolean( storedData["is_winner"] ) : false;
			frequency = storedData.Contains( "frequency" ) ? (float)Convert.ToDouble( storedData["frequency"] ) : 0.0f;
		}

		internal static SFVariation OfflineVariationMock( string experimentName )
		{
			SFVariation offlineVariation = new SFVariation();
			offlineVariation.experimentName = experimentName;
			offlineVariation.variationData = new Hashtable();
			// The fixed objectId is what isOfflineVariation checks, so a mock stays recognisable
			// after being saved and reloaded.
			offlineVariation.objectId = OFFLINE_VARIATION_ID;
			offlineVariation.name = OFFLINE_VARIATION_ID;
			offlineVariation.frequency = 0.0f;
			offlineVariation.isDeleted = false;

			return offlineVariation;
		}

		#region FetchVariationData
	    
		public SFVariationHelper VariationData( string fieldName )
		{
			// A missing or non-string field gives a helper over null, which DataToBool reads as
			// false and DataToFloat as the default.
			return new SFVariationHelper( variationData[fieldName] as string ); 
		}

		#endregion


		#region trackUsage

		public void trackGoal( string goalName )
		{
			trackQuantifiedGoal( goalName, 1 );
		}
		public void trackTime( string goalName, double arbitraryTime )
		{
			if( doNotTrack )
			{
				return;
			}

			if( isWinner )
			{
				return;
			}

			if( startTime == DateTime.MinValue )
			{
				return;
			}

			SFGoogleUA.GATrackTiming( experimentName, arbitraryTime, goalName, name );
			SFDebug.LogWarning( "[SFVariation] Tracked Time: " + experimentName + ", " + arbitraryTime + ", " + goalName + ", " + name );
		}
	    
		public void trackQuantifiedGoal( string goalName, int qty )
		{
			if( doNotTrack )
			{
				return;
			}
			
			if( isWinner )
			{
				return;
			}
			
			if( startTime == DateTime.MinValue )
			{
				// variation isn't tracking as it's not running
				return;
			}
			
			SFGoogleUA.GATrackEvent( experimentName, name, goalName, qty );
			SFDebug.LogWarning( "[SFVariation] Tracked Goal: " + experimentName + ", " + name + ", " + goalName + ", " + qty );
		}

		#endregion


		#region controlVariationState

		internal void startVariation()
		{
			if( doNotTrack )
			{
				return;
			}

			// startTime must be set before the start event, because trackQuantifiedGoal drops
			// anything while it is MinValue.
			startTime = SFDateTime.UtcNow;
			trackGoal( VARIATION_START_EVENT );
		}

		internal void startVariation( string language )
		{
			if( !String.IsNullOrEmpty( language ) )
			{
				LocaliseData( language );
			}
			startVariation();
		}
		
		private void LocaliseData( string language )
		{
			if( isLocalised )
			{
				return;
			}
			
			// Matching keys are collected first because writing to variationData while enumerating
			// its keys would throw.
			List<String> localiseFields = new List<String>();
			foreach( string key in variationData.Keys )
			{
				if( !key.StartsWith( VARIATION_LOCALISATION_PREFIX ) )
				{
					continue;
				}
			
				localiseFields.Add( key );
			}

			foreach( string key in localiseFields )
			{
				Hashtable i18nData = new Hashtable();
				if( variationData[key] is Hashtable )
				{
					i18nData = variationData[key] as Hashtable;
				}

				if( i18nData.Count == 0 )
				{
					continue;
				}

				// Strips the prefix, e.g. "__sf_localised_title" becomes "title"; with
				// {"en":"Hi","fr":"Salut"} and language "fr", title is set to "Salut", and an
				// absent language leaves it unchanged.
				string fieldName = key.Substring( VARIATION_LOCALISATION_PREFIX_LENGHT );

				foreach( string lang in i18nData.Keys )
				{
					if( lang == language )
					{
						variationData[fieldName] = i18nData[language];
						break;
					}
				}
			}

			// Set even when nothing matched, so a later start with another language does not
			// localise again.
			isLocalised = true;
		}

		public void endVariation()
		{
			if( doNotTrack )
			{
				return;
			}
			
			// The end event is sent before startTime is cleared, otherwise the guard in
			// trackQuantifiedGoal would drop it.
			trackGoal( VARIATION_END_EVENT );
			startTime = DateTime.MinValue;
		}

		#endregion

		internal bool isOfflineVariation
		{
			get
			{
				return objectId == OFFLINE_VARIATION_ID;
			}
		}

		public override string ToString ()
		{
			return base.ToString () + "\n" + debugString;
		}

		internal Hashtable ToHashtable()
		{
			Hashtable variationDictionary = new Hashtable();
			
			variationDictionary.Add( "data", variationData ); 
			variationDictionary.Add( "name", name ); 
			variationDictionary.Add( "objectId", objectId ); 
			variationDictionary.Add( "experimentName", experimentName ); 
			variationDictionary.Add( "isDeleted", isDeleted ); 
			variationDictionary.Add( "isWinner", isWinner ); 
			variationDictionary.Add( "frequency", frequency ); 

			return variationDictionary;
		}


	}

	public class SFVariationHelper
	{
		internal string variationData;
		
		internal SFVariationHelper( string _variationData )
		{
			variationData = _variationData;
		}
		
		public bool DataToBool()
		{
			// Trims and lowercases, so " True " and "1" give true; anything else, including null,
			// gives false.
			string testVariation = (variationData??"").Trim().ToLower();
			return (testVariation == "true" || testVariation == "1");
		}
		
		public float DataToFloat( float defaultValue )
		{
			return SFUtils.DataToFloat( variationData, defaultValue );
		}
	}
}
