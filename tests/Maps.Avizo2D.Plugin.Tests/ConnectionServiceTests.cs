using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Avizo2DStandIn;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Extensions;
using Fei.Types;
using Xunit;

namespace Maps.Avizo2D.Plugin.Tests
{
    /// <summary>The connection service asking the Amira-Avizo2D stand-in over TCP.</summary>
    public class ConnectionServiceTests
    {
        [Fact]
        public void ServiceLearnsWhatAvizo2DIsAndSupports()
        {
            var options = new Avizo2DOptions { Version = "2021.2", MaxResolution = 4096, InputType = "Multiple", CombinedCsv = true, Unit = "nm" };
            using (var bench = new TestBench(options))
            {
                var service = bench.Service;
                var states = new List<ServiceState>();
                service.CurrentStateChanged += (s, e) => states.Add(e);

                Assert.Equal(new Version(2021, 2), service.GetVersion(CancellationToken.None).ResultObject);
                Assert.Equal(new[] { "None", "Basic Analysis", "Standard Shape Analysis" }, service.GetRecipeMeasureList(CancellationToken.None).ToMeasureListFormat());
                Assert.Equal(4096, service.GetMaxResolution(CancellationToken.None).ResultObject);
                Assert.Equal(InputType.Multiple, service.GetSupportedInput(CancellationToken.None).ResultObject);
                Assert.True(service.IsCombinedCSVSupported(CancellationToken.None).ResultObject);
                Assert.Same(LinearUnit.Nanometers, service.GetDefaultUnit(CancellationToken.None).ResultObject);

                // The first state raised is Running, while the first command is in flight. Once
                // all replies are in, the service is back to Idle.
                Assert.Equal(ServiceState.Running, states[0]);
                Assert.Equal(ServiceState.Idle, service.CurrentState);
            }
        }

        [Fact]
        public void ConnectionIsReadyOnlyWhenBothSharedPathsNameOneFolder()
        {
            using (var bench = new TestBench())
            {
                Assert.True(bench.Service.IsConnectionReady(CancellationToken.None).ResultObject);

                // Pointing the Amira-Avizo2D path at another folder leaves the command itself
                // successful. Only its answer turns false, so a mismatch is reported as "not
                // ready" and not as a failure.
                bench.Settings.AvizoHostSharedPath = Path.Combine(bench.FolderPath, "elsewhere");
                var notReady = bench.Service.IsConnectionReady(CancellationToken.None);
                Assert.Equal(CommandStatus.Success, notReady.Status);
                Assert.False(notReady.ResultObject);
            }
        }

        [Fact]
        public void NoAnswerEndsInTimeoutAndAMissingMeasureListInTheDefaultOne()
        {
            // With no measure groups configured, the request fails, yet formatting the failed
            // result still gives a default list that includes "Standard Shape Analysis".
            using (var bench = new TestBench(new Avizo2DOptions { MeasureGroups = new List<string>() }))
            {
                Assert.Equal(CommandStatus.Fail, bench.Service.GetRecipeMeasureList(CancellationToken.None).Status);
                Assert.Contains("Standard Shape Analysis", bench.Service.GetRecipeMeasureList(CancellationToken.None).ToMeasureListFormat());

                // This listener accepts the connection but never replies to MAPS's listening port.
                // Once the service reaches TimeOut, it reports Timeout and returns to Idle instead
                // of staying Running.
                var silent = new TcpListener(IPAddress.Loopback, 0);
                silent.Start();
                bench.Settings.AvizoPort = ((IPEndPoint)silent.LocalEndpoint).Port;
                bench.Settings.TimeOut = 1;
                var version = bench.Service.GetVersion(CancellationToken.None);
                silent.Stop();

                Assert.Equal(CommandStatus.Timeout, version.Status);
                Assert.Equal(ServiceState.Idle, bench.Service.CurrentState);
            }
        }
    }
}
