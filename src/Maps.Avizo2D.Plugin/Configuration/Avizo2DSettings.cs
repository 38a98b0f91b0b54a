/*
 * Holds the connection settings for the Avizo link: host addresses, the Avizo port and a shared
 * path on each side. Each property setter raises PropertyChanged only when the value actually
 * changes. The constructor rejects an out-of-range port and then fills in defaults: loopback hosts
 * and empty shared paths. The data contract attributes on the private fields control what gets
 * saved and restored.
 */
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using System;
using System.ComponentModel;
using System.Net;
using System.Runtime.Serialization;

namespace Maps.Avizo2D.Plugin.Configuration
{
    /// <summary>
    /// IsReference keeps object identity when one instance appears several times in a serialized
    /// graph. DataContractSerializer writes and reads the DataMember fields directly, so restoring
    /// settings neither calls the setters nor raises PropertyChanged.
    /// </summary>
    [Serializable, DataContract(IsReference = true)]
    public class Avizo2DSettings : IAvizo2DSettings
    {
        [DataMember]
        private string mapsHostSharedPath;
        [DataMember]
        private string avizoHostSharedPath;
        [DataMember]
        private string avizoHost;
        [DataMember]
        private int avizoPort;
        [DataMember]
        private string mapsHost;

        public string AvizoHost
        {
            get => avizoHost;
            set
            {
                // Strings are compared by ordinal value, so assigning an equal string raises no
                // PropertyChanged notification.
                if (avizoHost != value)
                {
                    avizoHost = value;
                    OnPropertyChanged(nameof(AvizoHost));
                }
            }
        }
        public string AvizoHostSharedPath
        {
            get => avizoHostSharedPath;
            set
            {
                if (avizoHostSharedPath != value)
                {
                    avizoHostSharedPath = value;
                    OnPropertyChanged(nameof(AvizoHostSharedPath));
                }
            }
        }
        public int AvizoPort
        {
            get => avizoPort;
            set
            {
                if (avizoPort != value)
                {
                    avizoPort = value;
                    OnPropertyChanged(nameof(AvizoPort));
                }
            }
        }
        public string MapsHost
        {
            get => mapsHost;
            set
            {
                if (mapsHost != value)
                {
                    mapsHost = value;
                    OnPropertyChanged(nameof(MapsHost));
                }
            }
        }
        public string MapsHostSharedPath
        {
            get => mapsHostSharedPath;
            set
            {
                if (mapsHostSharedPath != value)
                {
                    mapsHostSharedPath = value;
                    OnPropertyChanged(nameof(MapsHostSharedPath));
                }
            }
        }

        public Avizo2DSettings(int listenPort)
        {
            // Valid ports run from IPEndPoint.MinPort to MaxPort (0 to 65535); for example, 70000
            // throws here before any field is set.
            if (listenPort < IPEndPoint.MinPort || listenPort > IPEndPoint.MaxPort) { throw new ArgumentOutOfRangeException(nameof(listenPort), string.Format("Avizo2D listening port is not between {0} and {1}", IPEndPoint.MinPort, IPEndPoint.MaxPort)); }
            // These setters raise PropertyChanged, but no handler can be attached during
            // construction, so the raise does nothing.
            AvizoPort = listenPort;
            AvizoHost = "127.0.0.1";
            MapsHost = "127.0.0.1";
            AvizoHostSharedPath = string.Empty;
            MapsHostSharedPath = string.Empty;
        }

        /// <summary>
        /// Marking the backing field NonSerialized keeps subscribers out of binary serialization.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
