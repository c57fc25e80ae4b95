/*
 * Orders propstats by display name, ignoring case by lowercasing both, through one shared instance
 * returned by Get.
 */
using System.Collections.Generic;

namespace CALSARIX.Webdav.Content
{
	class PropstatComparer : IComparer<Propstat>
	{
		static PropstatComparer instance = new PropstatComparer ();

		public int Compare (Propstat x, Propstat y)
		{
			return x.GetProp ("displayname").ToLower ().CompareTo (y.GetProp ("displayname").ToLower ());
		}

		internal static PropstatComparer Get ()
		{
			return instance;
		}
	}
}
