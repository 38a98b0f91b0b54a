using System;
using System.IO;
using Maps.Avizo.Common.Interfaces;

namespace Maps.Avizo.Common.Helpers
{
    /// <summary>
    /// Paths as Amira-Avizo reads them in its Tcl commands.
    /// </summary>
    public static class AvizoAppHelper
    {
        /// <summary>
        /// Writes a path for a Tcl command: forward slashes and escaped spaces.
        /// </summary>
        public static string UpdatePathFormat(string path)
        {
            return path.Replace('\\', '/').Replace(" ", "\\ ");
        }

        /// <summary>
        /// Converts a path under the MAPS shared folder into the same path seen from the Amira-Avizo PC.
        /// </summary>
        /// <exception cref="InvalidOperationException">The path is not under the MAPS shared folder.</exception>
        public static string ConvertForAvizoSharedFolder(IConnectionSettings settings, string path, string errorMessage, bool isLocal)
        {
            var mapsRoot = TrimSeparators(settings.MapsHostSharedPath ?? string.Empty);
            var fullPath = path ?? string.Empty;
            var isUnderRoot = mapsRoot.Length > 0 &&
                              fullPath.StartsWith(mapsRoot, StringComparison.OrdinalIgnoreCase) &&
                              (fullPath.Length == mapsRoot.Length || fullPath[mapsRoot.Length] == '\\' || fullPath[mapsRoot.Length] == '/');
            if (!isUnderRoot)
            {
                throw new InvalidOperationException(errorMessage);
            }

            var converted = isLocal ? fullPath : TrimSeparators(settings.AvizoHostSharedPath ?? string.Empty) + fullPath.Substring(mapsRoot.Length);
            return UpdatePathFormat(converted);
        }

        private static string TrimSeparators(string path) => path.Length > 1 ? path.TrimEnd('\\', '/') : path;
    }
}
