/*
 * Parses text as a float under the invariant culture with any number style, returning the caller's
 * default with a warning when parsing fails.
 */
namespace UnityGardeFen
{
	internal class SFUtils
	{
		// using SFVariationHelper
		public static float DataToFloat( string possibleFloat, float defaultValue )
		{
			float retFloat = 0.0f;
			if( !float.TryParse( possibleFloat, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out retFloat ) )
			{
				SFDebug.LogWarning( "[SFUtil] Unable to convert to float:" + possibleFloat );
				return defaultValue;
			}

			return retFloat;
		}
	}
}
