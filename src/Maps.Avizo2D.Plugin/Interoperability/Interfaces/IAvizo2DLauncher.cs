using Maps.Avizo2D.Plugin.Configuration.Interfaces;

namespace Maps.Avizo2D.Plugin.Interoperability.Interfaces
{
    /// <summary>
    /// Represents an interface for launching Avizo with specified settings.
    /// </summary>
    public interface IAvizo2DLauncher
    {
        /// <summary>
        /// Launches Avizo on the specified settings.
        /// </summary>
        /// <param name="avizo2DSettings">Avizo 2D settings</param>
        void LaunchAvizo2D(IAvizo2DSettings avizo2DSettings);
    }
}
