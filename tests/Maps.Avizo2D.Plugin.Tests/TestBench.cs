using System;
using System.IO;
using Avizo2DStandIn;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Protocol;
using Maps.Avizo2D.Plugin.Service;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings;
using Maps.Common.TcpConnection.Factories;
using Maps.Common.TcpConnection.Interfaces;
using Maps.Sdk.StandIn.Host;

namespace Maps.Avizo2D.Plugin.Tests
{
    public class TestConfiguration : IAvizo2DConfiguration
    {
        public bool IsEnabled { get; set; } = true;
        public int DefaultAvizo2DPort { get; set; } = 5100;
        public int DefaultMapsPort { get; set; } = 5101;
        public string DefaultRecipeDirectory { get; set; }
        public int AoiNbMax { get; set; } = 100;
        public string DefaultSpcIp { get; set; } = "localhost";
        public int DefaultTimeoutConnection { get; set; } = 5;
    }

    /// <summary>
    /// The stand-in host and Amira-Avizo2D stand-in on a loopback port, and the connection the plug-in makes to it,
    /// joined as the plug-in joins them; both PCs share one folder.
    /// </summary>
    public sealed class TestBench : IDisposable
    {
        private readonly TestFolder folder = new TestFolder();

        public TestBench(Avizo2DOptions options = null)
        {
            Host = new MapsHost(folder.Path);
            SharedFolder = Host.Application.CurrentProject.FileSystemLocation;
            // The lambda returns the same instance each time, so later edits to Configuration
            // reach every code path that resolves IAvizo2DConfiguration.
            FactoryLocator.Current.RegisterService<IAvizo2DConfiguration>(() => Configuration);
            FactoryLocator.Current.RegisterService<ITcpConnectionFactory>(() => new TcpConnectionFactory());
            Avizo2D = new Avizo2DServer(options ?? new Avizo2DOptions());
            Configuration.DefaultAvizo2DPort = Avizo2D.Port;
            Settings = new Avizo2DConnectionSettings(Avizo2D.Port, 5101)
            {
                AvizoHost = "localhost",
                MapsHost = "localhost",
                AvizoHostSharedPath = SharedFolder,
                MapsHostSharedPath = SharedFolder,
                Connectivity = ConnectionType.Direct,
                TimeOut = 5
            };
            // This connection and Service belong to the bench and are separate from PluginService,
            // which is whatever the locator holds.
            Connection = new Avizo2DConnection(Settings, new Avizo2DInstanceSettings());
            Service = new Avizo2DConnectionService(Connection, new Avizo2DExchangeProtocol());
        }

        public string FolderPath => folder.Path;
        public string SharedFolder { get; }
        public TestConfiguration Configuration { get; } = new TestConfiguration();
        public MapsHost Host { get; }
        public Avizo2DServer Avizo2D { get; }
        public Avizo2DConnectionSettings Settings { get; }
        public Avizo2DConnection Connection { get; }
        public Avizo2DConnectionService Service { get; }
        public Avizo2DPlugin Plugin { get; private set; }
        /// <summary>
        /// Resolved from the locator on every read rather than cached. The tests read it only after
        /// StartPlugin.
        /// </summary>
        public IAvizo2DConnectionService PluginService => FactoryLocator.Current.GetService<IAvizo2DConnectionService>();
        public IRecipeProcessingService RecipeService => FactoryLocator.Current.GetService<IRecipeProcessingService>();

        /// <summary>Starts the plug-in headless, as MAPS does, over the settings of this bench (stored first unless told not to).</summary>
        public Avizo2DPlugin StartPlugin(bool storeSettings = true)
        {
            // Passing false leaves host storage untouched, so the plug-in starts from whatever is
            // already stored.
            if (storeSettings)
            {
                Host.Configuration.StoreSettings(PluginGuidHolder.Guid, Settings);
            }

            Plugin = new Avizo2DPlugin();
            Plugin.Initialize(Host, Configuration, initializeUI: false);
            return Plugin;
        }

        /// <summary>Writes an 8-bit grayscale TIFF into the shared folder: dark, with bright squares at the given places.</summary>
        public string WriteImage(string name, int width, int height, params (int X, int Y, int Size)[] squares)
        {
            // Pixels start at 0, and each square sets its size-by-size block to 200. Squares are
            // not clipped, so one crossing the right edge spills into the next row and one past
            // the bottom throws IndexOutOfRangeException. For example, width 8 with square (1, 1,
            // 2) sets indexes 9, 10, 17 and 18.
            var pixels = new ushort[width * height];
            foreach (var (x, y, size) in squares)
            {
                for (var j = y; j < y + size; j++)
                {
                    for (var i = x; i < x + size; i++)
                    {
                        pixels[j * width + i] = 200;
                    }
                }
            }

            var path = Path.Combine(SharedFolder, name);
            // Names may contain subfolders such as in/tile.tif, so the directory is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            new TiffImage(width, height, pixels).Write8Bit(path);
            return path;
        }

        /// <summary>
        /// The default .hxisp extension is the one the edit panel's path rule accepts.
        /// </summary>
        public string WriteRecipe(string name = "recipe.hxisp")
        {
            var path = Path.Combine(SharedFolder, name);
            File.WriteAllText(path, "recipe");
            return path;
        }

        public void Dispose()
        {
            // Plugin is null when StartPlugin was never called.
            Plugin?.Dispose();
            Connection.Dispose();
            Avizo2D.Dispose();
            folder.Dispose();
        }
    }
}
