/*
 * Holds the host names, shared paths, ports, timeout and connection type that link Maps with an
 * Avizo2D host, and reports each change through PropertyChanged. The constructor checks both
 * listening ports against the IPEndPoint range, stores them through their properties and then
 * calls Initialize. Initialize swaps a zero Maps port or a zero timeout for defaults read from the
 * IAvizo2DConfiguration service found through FactoryLocator. State lives in private fields marked
 * as data members, so a data contract serializer persists the fields rather than the properties,
 * and the event's backing field is kept out of binary serialization.
 */
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.Serialization;

namespace Maps.Avizo2D.Plugin.Settings
{
    /// <summary>
    ///     Avizo connection settings
    /// </summary>
    [Serializable]
    [DataContract(IsReference = true)]
    public class Avizo2DConnectionSettings : IAvizo2DConnectionSettings
    {
        #region Methods

        /// <summary>
        ///     Updates default settings.
        /// </summary>
        public void Initialize()
        {
            // Zero stands for an unset value. A data contract serializer does not run the
            // constructor, so a deserialized instance only gets these defaults if a caller invokes
            // this public method afterwards.
            if (this.mapsPort == 0)
            {
                // The configuration service is resolved through the locator at call time rather
                // than kept in a field, so it must be registered before any instance is
                // constructed or initialized.
                this.mapsPort =
                    FactoryLocator.Current.GetService<IAvizo2DConfiguration>().DefaultMapsPort;
            }

            // Only the timeout and the Maps port are defaulted. A zero Avizo port, or a null host
            // or path, is left exactly as it is.
            if (this.timeout == 0)
            {
                this.timeout =
                    FactoryLocator.Current.GetService<IAvizo2DConfiguration>().DefaultTimeoutConnection;
            }
        }

        #endregion

        #region Properties

        /// <inheritdoc />
        public int TimeOut
        {
            get => this.timeout;
            set
            {
                // Assigning and notifying happen only on a real change, so setting the current
                // value again raises no event.
                if (this.timeout != value)
                {
                    this.timeout = value;
                    // Using nameof keeps the reported name in step with the property if it is
                    // renamed.
                    this.OnPropertyChanged(nameof(this.TimeOut));
                }
            }
        }

        /// <inheritdoc />
        public string AvizoHost
        {
            get => this.avizoHost;
            set
            {
                // For strings, != compares contents, so assigning an equal but separate string
                // instance raises nothing.
                if (this.avizoHost != value)
                {
                    this.avizoHost = value;
                    this.OnPropertyChanged(nameof(this.AvizoHost));
                }
            }
        }

        /// <inheritdoc />
        public string AvizoHostSharedPath
        {
            get => this.avizoHostSharedPath;
            set
            {
                if (this.avizoHostSharedPath != value)
                {
                    this.avizoHostSharedPath = value;
                    this.OnPropertyChanged(nameof(this.AvizoHostSharedPath));
                }
            }
        }

        /// <inheritdoc />
        public int AvizoPort
        {
            get => this.avizoPort;
            set
            {
                if (this.avizoPort != value)
                {
                    this.avizoPort = value;
                    this.OnPropertyChanged(nameof(this.AvizoPort));
                }
            }
        }

        /// <inheritdoc />
        public int MapsPort
        {
            get => this.mapsPort;
            set
            {
                if (this.mapsPort != value)
                {
                    this.mapsPort = value;
                    this.OnPropertyChanged(nameof(this.MapsPort));
                }
            }
        }

        /// <inheritdoc />
        public string MapsHost
        {
            get => this.mapsHost;
            set
            {
                if (this.mapsHost != value)
                {
                    this.mapsHost = value;
                    this.OnPropertyChanged(nameof(this.MapsHost));
                }
            }
        }

        /// <inheritdoc />
        public string MapsHostSharedPath
        {
            get => this.mapsHostSharedPath;
            set
            {
                if (this.mapsHostSharedPath != value)
                {
                    this.mapsHostSharedPath = value;
                    this.OnPropertyChanged(nameof(this.MapsHostSharedPath));
                }
            }
        }

        /// <inheritdoc />
        public ConnectionType Connectivity
        {
            get => this.connectivity;
            set
            {
                // ConnectionType is compared by value, so reassigning the same member raises no
                // notification.
                if (this.connectivity != value)
                {
                    this.connectivity = value;
                    this.OnPropertyChanged(nameof(this.Connectivity));
                }
            }
        }

        /// <inheritdoc />
        public string A2DHostname
        {
            get => this.a2dHostname;
            set
            {
                if (this.a2dHostname != value)
                {
                    this.a2dHostname = value;
                    this.OnPropertyChanged(nameof(this.A2DHostname));
                }
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="Avizo2DConnectionSettings" /> class.
        /// </summary>
        /// <param name="listenAvizoPort">The Avizo2D listening port.</param>
        /// <param name="listenMapsPort">The Maps listening port.</param>
        [SuppressMessage("ReSharper", "VirtualMemberCallInConstructor", Justification = "Calling virtual method is required to ensure plugin's configuration initialization (including default values) is performed.")]
        public Avizo2DConnectionSettings(int listenAvizoPort, int listenMapsPort)
        {
            // IPEndPoint.MinPort is 0 and MaxPort is 65535. So -1 or 70000 throw here, while 0 is
            // accepted.
            if (listenAvizoPort < IPEndPoint.MinPort || listenAvizoPort > IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException(nameof(listenAvizoPort), string.Format("Avizo2D listening port is not between {0} and {1}", IPEndPoint.MinPort, IPEndPoint.MaxPort));
            }

            // A Maps port of 0 passes this check, but Initialize later replaces it with
            // DefaultMapsPort.
            if (listenMapsPort < IPEndPoint.MinPort || listenMapsPort > IPEndPoint.MaxPort)
            {
                throw new ArgumentOutOfRangeException(nameof(listenMapsPort), string.Format("Maps listening port is not between {0} and {1}", IPEndPoint.MinPort, IPEndPoint.MaxPort));
            }

            // Assigning through the properties also calls OnPropertyChanged, which has no effect
            // during construction because no handler can be attached yet.
            this.AvizoPort = listenAvizoPort;
            this.MapsPort = listenMapsPort;

            // Runs after the ports are stored, so Initialize sees the caller's Maps port. For
            // example, ports 5000 and 0 end as Avizo 5000 and Maps DefaultMapsPort. The timeout is
            // always 0 at this point and so always takes DefaultTimeoutConnection.
            this.Initialize();
        }

        #region Data

        /// <summary>
        ///     Timeout for inter host synchronized communication.
        /// </summary>
        [DataMember] private int timeout;

        /// <summary>
        ///     Maps shared path.
        /// </summary>
        [DataMember] private string mapsHostSharedPath;

        /// <summary>
        ///     Avizo host shared path.
        /// </summary>
        [DataMember] private string avizoHostSharedPath;

        /// <summary>
        ///     Avizo host hostname or IP.
        /// </summary>
        [DataMember] private string avizoHost;

        /// <summary>
        ///     Avizo host listening port.
        /// </summary>
        [DataMember] private int avizoPort;

        /// <summary>
        ///     Maps host listening port.
        /// </summary>
        [DataMember] private int mapsPort;

        /// <summary>
        ///     Maps hostname or IP.
        /// </summary>
        [DataMember] private string mapsHost;

        /// <summary>
        ///     Connectivity type.
        /// </summary>
        [DataMember] private ConnectionType connectivity;

        /// <summary>
        ///     Hostname of the node hosting the A2D instance.
        /// </summary>
        [DataMember] private string a2dHostname;
        #endregion
        // ReSharper disable once EventNeverSubscribedTo.Global
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        ///<summary>
        ///Notify of a property changed
        ///</summary>
        private void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the null-conditional call stops before the event args are
            // created, so nothing is allocated or raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
