/*
 * Exposes two fixed sets of plugin Guids. Each getter returns a new list, so callers can change it
 * freely, and the Win7 list is the first two entries of the full one.
 */
using System;
using System.Collections.Generic;

namespace Maps.Avizo2D.Plugin.Microscope
{
	public static class MicroscopeDependencies
	{
		public static IList<Guid> PluginIds
		{
			get
			{
				return new List<Guid>()
				{
					new Guid("{bb3b6396-7dbc-41da-810a-32b583f4d214}"),
					new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}"),
					new Guid("{F72483FF-38BD-416F-99E7-3D083B8B8147}")
				};
			}
		}

		public static IList<Guid> Win7PluginIds
		{
			get
			{
				return new List<Guid>()
				{
					new Guid("{bb3b6396-7dbc-41da-810a-32b583f4d214}"),
					new Guid("{9228DB87-59FE-48DB-819E-AF92F59751F5}"),
				};
			}
		}
	}
}
