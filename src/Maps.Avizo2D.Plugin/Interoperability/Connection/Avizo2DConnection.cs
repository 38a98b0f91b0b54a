using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using Maps.Common.TcpConnection;
using Maps.Common.TcpConnection.Interfaces;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
	/// <summary>
	/// Class that manage the connection with an Avizo session : Help to create a protocol for communication between processes and settings.
	/// </summary>
	public class Avizo2DConnection : IAvizo2DConnection, INotifyPropertyChanged, IDisposable
	{
		IAvizo2DConnectionSettings settings;
		IAvizo2DInstanceSettings instanceSettings;
		ConnectionState state;
		ITcpConnection currentTcpConnection;

		FileSystemWatcher watcher;
		bool disposedValue;

		/// <summary>
		/// The connection settings associated.
		/// </summary>
		public IAvizo2DConnectionSettings ConnectionSettings
		{
			get { return this.settings; }
			private set
			{
				if (value != this.settings)
				{
					this.settings = value;
					this.OnPropertyChanged(nameof(this.ConnectionSettings));
				}
			}
		}

		/// <summary>
		/// Gets a value indicating whether the configuration is valid.
		/// </summary>
		/// <value>
		/// <c>true</c> if this instance is configuration valid; otherwise, <c>false</c>.
		/// </value>
		public bool IsConfigurationValid
		{
			get
			{
				// Also requires the Maps shared folder to exist. It is checked with
				// Directory.Exists on every read.
				return ConnectionSettings.Connectivity != ConnectionType.None && !string.IsNullOrEmpty(ConnectionSettings.AvizoHostSharedPath) && !string.IsNullOrEmpty(ConnectionSettings.MapsHost) && !string.IsNullOrEmpty(ConnectionSettings.MapsHostSharedPath) && !string.IsNullOrEmpty(ConnectionSettings.AvizoHost) && Directory.Exists(ConnectionSettings.MapsHostSharedPath);
			}
		}

		/// <summary>
		/// The instance settings associated.
		/// </summary>
		public IAvizo2DInstanceSettings InstanceSettings
		{
			get { return this.instanceSettings; }
			private set
			{
				if (value != this.instanceSettings)
				{
					this.instanceSettings = value;
					this.OnPropertyChanged(nameof(this.InstanceSettings));
				}
			}
		}

		/// <summary>
		/// Event triggered when the connection has been connected to Amira-Avizo2D.
		/// </summary>
		public event EventHandler<ConnectionState> StateChanged;

		/// <summary>
		/// Connection state
		/// </summary>
		public ConnectionState State
		{
			get => state;
			internal set
			{
				if (value != state)
				{
					state = value;
					this.OnPropertyChanged(nameof(State));
				}
			}
		}

		/// <summary>
		/// An event raised when the value of a property changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Event triggered when the connection or the connection settings have been modified.
		/// </summary>
		public event EventHandler<IAvizo2DConnectionSettings> ConnectionSettingsChanged;

		/// <summary>
		/// Event triggered when the instance settings have been modified.
		/// </summary>
		public event EventHandler<IAvizo2DInstanceSettings> InstanceSettingsChanged;

		/// <summary>
		/// Initializes a new instance of the Avizo2DConnection class.
		/// </summary>
		/// <param name="connectionSettings">The connection settings.</param>
		/// <param name="instanceSettings">The instance settings.</param>
		public Avizo2DConnection(IAvizo2DConnectionSettings connectionSettings, IAvizo2DInstanceSettings instanceSettings)
		{
			// Assigning through the property also raises ConnectionSettingsChanged and creates the
			// shared-folder watcher. A null value changes nothing, because it equals the unset
			// field.
			this.ConnectionSettings = connectionSettings;
			this.InstanceSettings = instanceSettings;
			// Set on the field so that construction raises no StateChanged.
			state = ConnectionState.Disconnected;
		}

		/// <summary>
		/// Create a tcp connection
		/// </summary>
		/// <param name="cancellationToken">Cancellation token</param>
		/// <returns>A new tcp connection</returns>
		public ITcpConnection CreateTcpConnection(CancellationToken cancellationToken)
		{
			// TimeOut is in seconds. The handler is attached before the state is copied so that
			// later changes are forwarded.
			currentTcpConnection = FactoryLocator.Current.GetService<ITcpConnectionFactory>().CreateTcpConnection(ConnectionSettings.AvizoHost, ConnectionSettings.AvizoPort, cancellationToken, TimeSpan.FromSeconds(this.ConnectionSettings.TimeOut));
			currentTcpConnection.StateChanged += CurrentTcpConnection_StateChanged;

			State = currentTcpConnection.State;

			return currentTcpConnection;
		}

		/// <summary>
		/// Verify if the connection has a specific feature option
		/// </summary>
		public bool HasFeatureOption(Avizo2DFeatureOptions featureOptions)
		{
			// True when any of the requested flags is set, not only when all of them are.
			return (this.InstanceSettings.FeatureOptions & featureOptions) != 0;
		}

		/// <summary>
		/// Event called when instance settings have been notified to Amira-Avizo2D and its reply has been received
		/// </summary>
		public void FinishInstanceSettingsApplied()
		{
			// ConnectionLost is kept until a new connection reports Connected.
			if (this.State != ConnectionState.ConnectionLost)
			{
				this.State = ConnectionState.Disconnected;
			}

			this.OnInstanceSettingsChanged();
		}

		void CurrentTcpConnection_StateChanged(object sender, ConnectionState e)
		{
			if (e == ConnectionState.Disconnected)
			{
				// Drops the closed connection so that Dispose no longer reaches it.
				currentTcpConnection.StateChanged -= CurrentTcpConnection_StateChanged;
				currentTcpConnection = null;
			}

			// Once the state is ConnectionLost, only Connected replaces it; other states from the
			// socket are ignored.
			if (e == ConnectionState.Connected || this.State != ConnectionState.ConnectionLost)
			{
				State = e;
			}
		}

		/// <summary>
		/// The method that is called when a property within this object changes.
		/// </summary>
		/// <param name="propertyName">The name of the changed property.</param>
		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			// PropertyChanged is raised first, then the specific events. A settings change also
			// re-notifies IsConfigurationValid through the default branch and rebuilds the
			// watcher.
			switch (propertyName)
			{
				case nameof(ConnectionSettings):
					this.OnConnectionSettingsChanged();
					this.OnPropertyChanged(nameof(IsConfigurationValid));
					this.OnConfigurationValidChanged();
					break;

				case nameof(InstanceSettings):
					this.OnInstanceSettingsChanged();
					break;

				case nameof(State):
					this.OnStateChanged();
					break;

				default:
					break;
			}
		}

		void OnConfigurationValidChanged()
		{
			// Detaches the previous watcher so that its errors no longer refresh validity.
			if (watcher != null)
			{
				watcher.Error -= OnError;
			}

			// No watcher is created for a missing folder. Validity is then reported only through
			// IsConfigurationValid.
			if (Directory.Exists(this.ConnectionSettings.MapsHostSharedPath))
			{
				watcher = new FileSystemWatcher(this.ConnectionSettings.MapsHostSharedPath);
				// No change events are subscribed; the watcher is used only for its Error event.
				watcher.NotifyFilter = NotifyFilters.FileName
					| NotifyFilters.DirectoryName
					| NotifyFilters.Attributes
					| NotifyFilters.Size
					| NotifyFilters.LastWrite
					| NotifyFilters.LastAccess
					| NotifyFilters.CreationTime
					| NotifyFilters.Security;
				watcher.Error += OnError;
				watcher.EnableRaisingEvents = true;
			}
		}

		void OnError(object sender, ErrorEventArgs e)
		{
			// Prompts listeners to re-read IsConfigurationValid, which fails once the shared
			// folder is gone.
			this.OnPropertyChanged(nameof(IsConfigurationValid));
		}

		void OnStateChanged()
		{
			StateChanged?.Invoke(this, state);
		}

		void OnConnectionSettingsChanged()
		{
			ConnectionSettingsChanged?.Invoke(this, settings);
		}

		void OnInstanceSettingsChanged()
		{
			InstanceSettingsChanged?.Invoke(this, instanceSettings);
		}

		/// <summary>
		/// Only managed objects are held, so a call with disposing false releases nothing. Repeated
		/// calls are ignored.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					if (watcher != null)
					{
						watcher.Error -= OnError;
						watcher.Dispose();
					}

					currentTcpConnection?.Dispose();
				}

				disposedValue = true;
			}
		}

		/// <summary>
		/// Dispose the object.
		/// </summary>
		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
	}
}
