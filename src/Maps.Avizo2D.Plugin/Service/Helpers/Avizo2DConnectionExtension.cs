/*
 * Extension that treats connection settings as configured only when Connectivity is not None and
 * the Avizo host, Maps host and both shared paths are all non-empty.
 */
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Settings.Interfaces;

namespace Maps.Avizo2D.Plugin.Service.Helpers
{
    public static class Avizo2DConnectionExtension
    {
        public static bool IsConfigured(this IAvizo2DConnectionSettings connectionSettings)
        {
            if (connectionSettings.Connectivity == ConnectionType.None)
            {
                return false;
            }

            // Only null or empty strings are rejected, so a whitespace-only value still passes.
            if (string.IsNullOrEmpty(connectionSettings.AvizoHostSharedPath))
            {
                return false;
            }

            if (string.IsNullOrEmpty(connectionSettings.MapsHost))
            {
                return false;
            }

            if (string.IsNullOrEmpty(connectionSettings.MapsHostSharedPath))
            {
                return false;
            }

            if (string.IsNullOrEmpty(connectionSettings.AvizoHost))
            {
                return false;
            }

            return true;
        }
    }
}
