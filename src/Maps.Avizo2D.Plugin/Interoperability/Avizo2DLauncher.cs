/*
 * Starts the external Avizo2D program so that it listens on a port, unless it is already running.
 * LaunchAvizo2D resolves the configuration through the factory locator and looks up the
 * installation folder. It then checks that settings and configuration are present and builds the
 * command line with GetAvizo2DArguments from the configured launch mode. If the installation
 * folder cannot be found, only a warning is logged asking the user to start the program by hand.
 */
namespace Maps.Avizo2D.Plugin.Interoperability
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using Maps.Avizo.Common.Helpers;
    using Maps.Avizo.Common.Locator;
    using Maps.Avizo2D.Plugin.Configuration;
    using Maps.Avizo2D.Plugin.Configuration.Interfaces;
    using Maps.Avizo2D.Plugin.Interoperability.Interfaces;
    using Maps.Avizo2D.Plugin.Properties;

    /// <summary>
    /// Interoperable concrete implementation for Avizo 2D.
    /// </summary>
    /// <seealso cref="Maps.Avizo2D.Plugin.Interoperability.Interfaces.IAvizo2DLauncher" />
    internal class Avizo2DLauncher : IAvizo2DLauncher
    {
        /// <summary>
        /// Launches the Avizo2D .
        /// </summary>
        /// <param name="avizo2DSettings">Avizo2D settings.</param>
        public void LaunchAvizo2D(IAvizo2DSettings avizo2DSettings)
        {
            var avizo2DConfiguration = FactoryLocator.Current.GetService<IAvizo2DConfiguration>();

            if (AvizoAppHelper.TryGetInstallationPath(
                "Avizo2D",
                "Avizo2D Software 2019.4-alpha-1_is1",
                Log.Info,
                out string appInstallationPath))
            {
                // This check runs only once the installation path is known, so a null here throws
                // before any process is started.
                if (avizo2DConfiguration == null || avizo2DSettings == null)
                {
                    throw new InvalidOperationException($"Avizo2D settings and configuration service must be set.");
                }

                // The executable is found at a fixed path below the installation folder.
                var app2DExecutablePath = Path.Combine(appInstallationPath, "bin\\arch-Win64VC12-Optimize\\Avizo2D.exe");
                // The check for a running process keeps a second instance from being started on
                // the same executable.
                bool result = AvizoAppHelper.IsProgramRunning(app2DExecutablePath);
                if (!result)
                {
                    AvizoAppHelper.LaunchProgram(
                        app2DExecutablePath,
                        this.GetAvizo2DArguments(avizo2DConfiguration, avizo2DSettings.AvizoPort),
                        Log.Info);
                }
                else
                {
                    Log.Info("Avizo2D already running.");
                }
            }
            else
            {
                Log.Warning(
                    "Could not retrieve Avizo2D executable path." +
                    " Please launch manually Avizo2D" +
                    $" with listening port {avizo2DConfiguration.DefaultPort}.");
            }
        }

        /// <summary>
        /// Gets the Avizo2D arguments.
        /// </summary>
        /// <param name="avizo2DConfiguration">Avizo2D configuration.</param>
        /// <param name="listenPort">Listen port.</param>
        /// <returns>Returns Avizo2D arguments as string.</returns>
        [SuppressMessage("Roslynator", "RCS1202:Use exception throwing helper.", Justification = "Reviewed.")]
        private string GetAvizo2DArguments(IAvizo2DConfiguration avizo2DConfiguration, int listenPort)
        {
            // The launch mode picks the arguments; for example, NoGUI with port 5000 gives
            // "-no_gui -listen 5000".
            switch (avizo2DConfiguration.Mode)
            {
                case LaunchMode.WithGUI:
                    return $"-listen {listenPort}";
                case LaunchMode.NoGUI:
                    return $"-no_gui -listen {listenPort}";
                // NoLaunch and any unknown mode throw; LaunchAvizo2D does not catch this, so the
                // exception reaches its caller.
                case LaunchMode.NoLaunch:
                default:
                    throw new ArgumentException("Cannot retrieve arguments when Avizo2D is not launched.");
            }
        }
    }
}
