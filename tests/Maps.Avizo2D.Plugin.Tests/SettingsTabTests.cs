using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Avizo2DStandIn;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Avizo2D.Plugin.Settings;
using Maps.Avizo2D.Plugin.ViewModels;
using Maps.Common.PerseusBase;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using Xunit;

namespace Maps.Avizo2D.Plugin.Tests
{
    /// <summary>The Amira-Avizo2D settings tab over the started plug-in and the Amira-Avizo2D stand-in.</summary>
    public class SettingsTabTests
    {
        /// <summary>
        /// The services are read from the locator only after StartPlugin has run. ImportSettings
        /// then loads the settings StartPlugin stored, so every tab starts with TimeOut 5,
        /// localhost and Direct connectivity.
        /// </summary>
        private static Avizo2DSettingsViewModel OpenTab(TestBench bench)
        {
            bench.StartPlugin();
            var tab = new Avizo2DSettingsViewModel(bench.PluginService, bench.RecipeService);
            tab.ImportSettings();
            return tab;
        }

        [Fact]
        public void ApplyStoresTheSettingsAndAsksAvizo2DAgain()
        {
            using (var bench = new TestBench())
            {
                var tab = OpenTab(bench);
                bench.PluginService.Connection.InstanceSettings.FeatureOptions = Avizo2DFeatureOptions.None;
                tab.TimeOut = 20;
                tab.A2dNatHostname = "avizo-pc";

                Assert.Equal(ApplySettingsResult.Success, tab.Apply());

                // Polls for up to 20 s for the published event instead of checking it right after
                // Apply returns.
                Assert.True(SpinWait.SpinUntil(() => bench.Host.Events.Published.Any(), TimeSpan.FromSeconds(20)));
                var stored = bench.Host.Configuration.GetSettings<Avizo2DConnectionSettings>(PluginGuidHolder.Guid);
                // Only the edited fields change. The NAT hostname lands in A2DHostname, while
                // AvizoHost and Connectivity keep the bench values.
                Assert.Equal((20, "avizo-pc", "localhost", ConnectionType.Direct), (stored.TimeOut, stored.A2DHostname, stored.AvizoHost, stored.Connectivity));
                // Exactly one event is expected: a status change marked as settings saved.
                Assert.True(((MainTabControlViewModelStatusChanged)bench.Host.Events.Published.Single()).IsSettingsSaved);
                Assert.Equal(Avizo2DConstants.SingleInputFeatureOptions, bench.PluginService.Connection.InstanceSettings.FeatureOptions);
                Assert.False(tab.IsDirty);
            }
        }

        [Fact]
        public void ImportSettingsRestoresTheFields()
        {
            using (var bench = new TestBench())
            {
                var tab = OpenTab(bench);
                tab.TimeOut = 30;
                tab.AvizoIpAddress = "avizo-pc";
                tab.Connectivity = ConnectionType.NAT;
                Assert.True(tab.IsDirty);

                // The three unsaved edits are discarded and the stored bench values come back,
                // which leaves the tab clean.
                tab.ImportSettings();

                Assert.Equal((5, "localhost", ConnectionType.Direct, bench.SharedFolder), (tab.TimeOut, tab.AvizoIpAddress, tab.Connectivity, tab.MapsSharedFolder));
                Assert.False(tab.IsDirty);
            }
        }

        [Fact]
        public void VerifyConnectionTellsEachFailure()
        {
            using (var bench = new TestBench(new Avizo2DOptions { Version = "2020.1" }))
            using (var supported = new Avizo2DServer(new Avizo2DOptions()))
            {
                var tab = OpenTab(bench);
                tab.VerifyConnection();

                // Verification follows the configured default port, so changing it redirects the
                // next call to the supported server. The differing Avizo shared folder then
                // triggers the path mismatch.
                bench.Configuration.DefaultAvizo2DPort = supported.Port;
                var elsewhere = Directory.CreateDirectory(Path.Combine(bench.FolderPath, "elsewhere")).FullName;
                tab.AvizoSharedFolder = elsewhere;
                tab.VerifyConnection();

                // The listener accepts connections at socket level but never answers. With TimeOut
                // 1, the third call therefore ends with the no-reply message.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                bench.Configuration.DefaultAvizo2DPort = ((IPEndPoint)silent.LocalEndpoint).Port;
                tab.TimeOut = 1;
                tab.VerifyConnection();
                silent.Stop();

                // Each failed verification adds one dialog message, in call order.
                var messages = bench.Host.Dialogs.Messages.ToList();
                Assert.Equal(3, messages.Count);
                Assert.Contains("The version '2020.1' is unsupported by Maps", messages[0]);
                Assert.Contains("are NOT pointing to the same path", messages[1]);
                Assert.Contains("did not receive any reply", messages[2]);
            }
        }

        [Fact]
        public void TimeOutMustLieBetweenOneAndSixtySeconds()
        {
            using (var bench = new TestBench())
            {
                var tab = OpenTab(bench);

                // 61 throws, and the tab stays invalid afterwards. 60 is accepted and restores
                // validity, and 0 throws as well.
                Assert.Throws<ValidationException>(() => tab.TimeOut = 61);
                Assert.False(tab.IsValid);
                tab.TimeOut = 60;
                Assert.True(tab.IsValid);
                Assert.Throws<ValidationException>(() => tab.TimeOut = 0);
            }
        }

        [Fact]
        public void SupportPcSetupFileIsWrittenAndRemovedOnCancel()
        {
            using (var bench = new TestBench())
            {
                var tab = OpenTab(bench);
                tab.Connectivity = ConnectionType.NAT;
                tab.A2dNatHostname = "avizo-pc";
                var setupFile = Path.Combine(bench.SharedFolder, "Maps-Amira-Avizo2D-Setup.bat");

                tab.SetupSPCForNAT();

                var setup = File.ReadAllText(setupFile);
                Assert.Contains($"listenport={bench.Avizo2D.Port} listenaddress=0.0.0.0 connectport={bench.Avizo2D.Port} connectaddress=avizo-pc", setup);
                Assert.Contains($"listenport=5101 listenaddress=0.0.0.0 connectport=5101 connectaddress={Environment.MachineName}", setup);

                // A Cancel answer makes the next call delete the file written before.
                bench.Host.DialogFactory.MessageBoxAnswer = Result.Cancel;
                tab.SetupSPCForNAT();
                Assert.False(File.Exists(setupFile));
            }
        }

        [Fact]
        public void VerifyConnectionIsDisabledWhileARecipeJobRuns()
        {
            using (var bench = new TestBench())
            {
                var tab = OpenTab(bench);
                Assert.True(tab.VerifyConnectionCommand.CanExecute(null));

                // A current recipe job together with a busy acquisition state disables the command
                // and replaces its tooltip.
                bench.Host.ProcessingJobs.CurrentJob = new ImageRecipeProcessingJob(bench.PluginService, bench.WriteRecipe(), bench.SharedFolder, Guid.NewGuid(),
                    Path.Combine(bench.SharedFolder, "image.tif"), 1, "None", false, Avizo2DConstants.SingleInputFeatureOptions);
                bench.Host.AcquisitionJobs.State = JobState.Busy;

                Assert.False(tab.VerifyConnectionCommand.CanExecute(null));
                Assert.Equal("Cannot verify connection to Amira-Avizo2D. A recipe processing job is running.", tab.ConnectionTooltip);
            }
        }
    }
}
