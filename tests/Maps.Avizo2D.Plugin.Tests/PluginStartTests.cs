using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Configuration;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings;
using Maps.Plugins.Services.JobEngine;
using Fei.Types;
using Xunit;

namespace Maps.Avizo2D.Plugin.Tests
{
    /// <summary>The plug-in started as MAPS starts it, headless, over the stand-in host.</summary>
    public class PluginStartTests
    {
        [Fact]
        public void StartOverStoredSettingsLearnsFromAvizo2DAndRegistersItsParts()
        {
            using (var bench = new TestBench())
            {
                var plugin = bench.StartPlugin();

                Assert.True(plugin.Active);
                var service = FactoryLocator.Current.GetService<IAvizo2DConnectionService>();
                var instance = service.Connection.InstanceSettings;
                Assert.Equal(Avizo2DConstants.SingleInputFeatureOptions, instance.FeatureOptions);
                Assert.Equal(new[] { "None", "Basic Analysis", "Standard Shape Analysis" }, instance.MeasuresList);
                Assert.Equal(8192.0 * 8192, instance.MaxResolution);
                Assert.Same(LinearUnit.Micrometers, instance.DefaultUnit);
                Assert.NotNull(FactoryLocator.Current.GetService<IRecipeProcessingService>());
                // Two job engines reach the host, and the plug-in offers two job managers.
                Assert.Equal(2, bench.Host.JobEngines.Engines.Count);
                Assert.Equal(2, plugin.GetServices<IJobManager>().Count());
            }
        }

        [Fact]
        public void StartWithNothingStoredStoresDefaults()
        {
            using (var bench = new TestBench())
            {
                // With nothing stored, the plug-in stores the configuration's default port and
                // timeout. It learns no feature options with them.
                bench.StartPlugin(storeSettings: false);

                var stored = bench.Host.Configuration.GetSettings<Avizo2DConnectionSettings>(PluginGuidHolder.Guid);
                Assert.Equal(bench.Configuration.DefaultAvizo2DPort, stored.AvizoPort);
                Assert.Equal(bench.Configuration.DefaultTimeoutConnection, stored.TimeOut);
                Assert.Equal(Avizo2DFeatureOptions.None, FactoryLocator.Current.GetService<IAvizo2DConnectionService>().Connection.InstanceSettings.FeatureOptions);
            }

            using (var bench = new TestBench())
            {
                // 70000 lies beyond the highest TCP port, 65535, so start-up throws, naming the
                // listenMapsPort parameter.
                bench.Configuration.DefaultMapsPort = 70000;
                Assert.Equal("listenMapsPort", Assert.Throws<ArgumentOutOfRangeException>(() => bench.StartPlugin(storeSettings: false)).ParamName);
            }
        }

        [Fact]
        public void StartOverSettingsOfMaps317KeepsThemAndStoresChanges()
        {
            using (var bench = new TestBench())
            {
                // Old settings are serialized in their 3.17 wrapper with TimeOut 7 into the
                // plug-in's settings file, and are checked as valid before start.
                var old = new Avizo2DSettings_3_17(bench.Avizo2D.Port, 5101, Avizo2DInstanceVersions.APW)
                {
                    AvizoHost = "localhost", MapsHost = "localhost", AvizoHostSharedPath = bench.SharedFolder,
                    MapsHostSharedPath = bench.SharedFolder, Connectivity = ConnectionType.Direct
                };
                using (var stream = File.Create(bench.Host.Configuration.GetSettingsFile(PluginGuidHolder.Guid)))
                {
                    new DataContractSerializer(typeof(Avizo2DConnectionSettings_3_17)).WriteObject(stream, new Avizo2DConnectionSettings_3_17(old) { TimeOut = 7 });
                }

                Assert.True(bench.Host.Configuration.GetSettings<Avizo2DConnectionSettings_3_17>(PluginGuidHolder.Guid).Connection.IsConnectionValid);
                bench.StartPlugin(storeSettings: false);

                var connection = FactoryLocator.Current.GetService<IAvizo2DConnectionService>().Connection;
                var settings = connection.ConnectionSettings;
                Assert.Equal(("localhost", bench.Avizo2D.Port, bench.SharedFolder, bench.SharedFolder, ConnectionType.Direct, 7),
                             (settings.AvizoHost, settings.AvizoPort, settings.AvizoHostSharedPath, settings.MapsHostSharedPath, settings.Connectivity, settings.TimeOut));
                Assert.Equal(Avizo2DConstants.SingleInputFeatureOptions, connection.InstanceSettings.FeatureOptions);

                // A change to the live settings is stored at once, read back in the current
                // settings type.
                settings.AvizoHost = "avizo-pc";
                Assert.Equal("avizo-pc", bench.Host.Configuration.GetSettings<Avizo2DConnectionSettings>(PluginGuidHolder.Guid).AvizoHost);
            }
        }

        [Fact]
        public void DisposedPluginNoLongerFollowsTheHostsJobs()
        {
            using (var bench = new TestBench())
            {
                var plugin = bench.StartPlugin();
                var changes = 0;
                bench.RecipeService.JobStateChanged += (s, e) => changes++;
                // Starting the job raises the one change counted. After Dispose, completing it
                // raises none.
                bench.Host.AcquisitionJobs.Start(new TilesetRecipeProcessingJob(bench.PluginService, bench.WriteRecipe(), "None", false, Guid.NewGuid(), 1, Avizo2DConstants.SingleInputFeatureOptions));

                plugin.Dispose();
                bench.Host.AcquisitionJobs.Complete();

                Assert.Equal(1, changes);
            }
        }

        [Fact]
        public void DisabledConfigurationLeavesThePluginInactive()
        {
            using (var bench = new TestBench())
            {
                // A disabled configuration makes start-up stop before anything is registered with
                // the host configuration or any job manager is offered.
                bench.Configuration.IsEnabled = false;

                var plugin = bench.StartPlugin(storeSettings: false);

                Assert.False(plugin.Active);
                Assert.Empty(bench.Host.Configuration.Registered);
                Assert.Empty(plugin.GetServices<IJobManager>());
            }
        }

        [Fact]
        public void JobManagerReattachesTheConnectionServiceToARestoredJob()
        {
            using (var bench = new TestBench())
            {
                var plugin = bench.StartPlugin();
                var service = FactoryLocator.Current.GetService<IAvizo2DConnectionService>();
                var job = new TilesetRecipeProcessingJob(service, bench.WriteRecipe(), "None", false, Guid.NewGuid(), 1, Avizo2DConstants.SingleInputFeatureOptions);
                // A DataContract round trip yields a copy that cannot be started until a job
                // manager has initialized it.
                var serializer = new DataContractSerializer(typeof(TilesetRecipeProcessingJob));
                var stream = new MemoryStream();
                serializer.WriteObject(stream, job);
                stream.Position = 0;
                var restored = (TilesetRecipeProcessingJob)serializer.ReadObject(stream);
                Assert.False(restored.CanBeStarted);

                var managers = plugin.GetServices<IJobManager>().ToList();
                // The image job manager returns null for a tileset job. The manager that can serve
                // the job returns the same instance, now able to start, and the recipe path
                // survives the round trip.
                Assert.Null(managers.Single(m => m is RecipeProcessing.JobEngines.RecipeProcessingJobManager<ImageRecipeProcessingJob>).InitializeJob(restored));
                Assert.Same(restored, managers.Single(m => m.CanServe(restored)).InitializeJob(restored));

                Assert.True(restored.CanBeStarted);
                Assert.Equal(job.RecipeFilePath, restored.RecipeFilePath);
            }
        }
    }
}
