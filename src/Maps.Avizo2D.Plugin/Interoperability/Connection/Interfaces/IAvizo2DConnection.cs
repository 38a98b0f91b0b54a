/*
 * Exposes one connection to the analyzer. It holds separate connection and instance settings and a
 * ConnectionState, with an event for a change in each of these three. It also creates TCP
 * connections under a cancellation token, checks feature flags, and has a call that completes the
 * application of instance settings.
 */
using System.ComponentModel;
using System.Threading;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using Maps.Common.TcpConnection;
using Maps.Common.TcpConnection.Interfaces;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces
{
    public interface IAvizo2DConnection : INotifyPropertyChanged
    {
        IAvizo2DConnectionSettings ConnectionSettings { get; }
        IAvizo2DInstanceSettings InstanceSettings { get; }
        ConnectionState State { get; }
        event System.EventHandler<ConnectionState> StateChanged;
        event System.EventHandler<IAvizo2DConnectionSettings> ConnectionSettingsChanged;
        event System.EventHandler<IAvizo2DInstanceSettings> InstanceSettingsChanged;
        ITcpConnection CreateTcpConnection(CancellationToken cancellationToken);
        bool HasFeatureOption(Avizo2DFeatureOptions featureOptions);
        void FinishInstanceSettingsApplied();
        bool IsConfigurationValid { get; }
    }
}
