using System;

namespace Maps.Avizo2D.Plugin.Interoperability
{
	/// <summary>
	/// Static holder for this plugin's fixed Guid.
	/// </summary>
	public static class PluginGuidHolder
	{
		/// <summary>
		/// Guid of the Avizo 2D plugin.
		/// </summary>
		public static readonly Guid Guid = new Guid("{A61D93DC-3473-4E3F-9BF3-606E34DA8F85}");
	}
}
