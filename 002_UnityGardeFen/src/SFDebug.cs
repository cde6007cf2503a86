using UnityEngine;

namespace UnityGardeFen
{
	internal class SFDebug
	{
		// Off until SFManager's isDebug option sets it
		internal static bool isLogEnabled = false;

		public static void LogWarning( object message )
		{
			if( isLogEnabled )
			{
				Debug.LogWarning( message );
			}
		}

		public static void LogAlways( object message )
		{
			Debug.Log( message );
		}
	}
}
