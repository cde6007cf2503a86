using System;

namespace UnityGardeFen
{
	internal class SFDateTime
	{
		// The clock that variations and the backend connector read
		public static DateTime UtcNow
		{
			get { return DateTime.UtcNow; }
		}
	}
}
