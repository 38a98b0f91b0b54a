/*
 * Runs query and recipe commands against the external application through an exchange protocol,
 * and keeps a service state that observers can watch. Every command sets CurrentState to Running
 * and creates a fresh result object. The protocol then fills that result, using either the
 * Connection property or a connection the caller supplies. The command sets the state back to Idle
 * and returns the result. State changes and connection-settings changes both pass through
 * OnPropertyChanged, which also raises CurrentStateChanged and an IsReady notification. When the
 * connection reports new settings, the state moves to None or Idle depending on its connectivity
 * and whether it is running.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

using Fei.Types;

using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;
using Maps.Avizo2D.Plugin.Protocol.Interfaces;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings.Interfaces;

using Maps.Common.TcpConnection;

namespace Maps.Avizo2D.Plugin.Service
{
    /// <summary>
    /// Service for managing Connection to A²D instance.
    /// </summary>
    public class Avizo2DConnectionService : IAvizo2DConnectionService, INotifyPropertyChanged
    {
        /// <summary>
        /// Does the actual exchange. Every command passes it a new result object to fill, and Close
        /// forwards to it.
        /// </summary>
        private readonly IAvizo2DExchangeProtocol protocol;

        /// <summary>
        /// Instanciate service
        /// </summary>
        /// <param name="avizo2DConnection"></param>
        /// <param name="avizo2DExchangeProtocol"></param>
        public Avizo2DConnectionService(IAvizo2DConnection avizo2DConnection, IAvizo2DExchangeProtocol avizo2DExchangeProtocol)
        {
            Connection = avizo2DConnection;
            // The handler reads Connection.ConnectionSettings and Connection.State, so Connection
            // must be assigned before any settings change can arrive.
            Connection.InstanceSettingsChanged += Connection_SettingsChanged;
            // Starts in None. The setter raises notifications only if None differs from the
            // field's current default value.
            CurrentState = ServiceState.None;
            protocol = avizo2DExchangeProtocol;
        }

        /// <inheritdoc/>
        public event EventHandler<ServiceState> CurrentStateChanged;

        /// <inheritdoc/>>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <inheritdoc/>>
        public IAvizo2DConnection Connection { get; }

        /// <inheritdoc/>>
        public ServiceState CurrentState
        {
            get => currentState;
            private set
            {
                // Only a real change notifies, so repeated Running or Idle assignments do not send
                // duplicate events to listeners.
                if (value != currentState)
                {
                    currentState = value;
                    OnPropertyChanged(nameof(CurrentState));
                }
            }
        }
        private ServiceState currentState;

        /// <inheritdoc/>
        public bool IsReady => CurrentState == ServiceState.Idle && Connection.State != ConnectionState.Running;

        /// <inheritdoc/>>
        public void Close()
        {
            // Uses the null-conditional operator, so Close does nothing when the service was built
            // without a protocol.
            protocol?.Close();
        }

        /// <summary>
        ///  Get default Unit
        /// </summary>
        public ICommandResult<LinearUnit> GetDefaultUnit(CancellationToken cancellationToken)
        {
            // Uses the service's own Connection. The overload below targets another connection but
            // still drives this service's CurrentState.
            return GetDefaultUnitInternal(cancellationToken, Connection);
        }

        /// <summary>
        ///  Get default Unit
        /// </summary>
        public ICommandResult<LinearUnit> GetDefaultUnit(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            return GetDefaultUnitInternal(cancellationToken, avizo2DConnection);
        }

        /// <summary>
        ///  Get max resolution
        /// </summary>
        public ICommandResult<int?> GetMaxResolution(CancellationToken cancellationToken)
        {
            return GetMaxResolutionInternal(cancellationToken, Connection);
        }

        /// <summary>
        ///  Get max resolution
        /// </summary>
        public ICommandResult<int?> GetMaxResolution(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            return GetMaxResolutionInternal(cancellationToken, avizo2DConnection);
        }

        /// <summary>
        /// Get A<sup>2</sup>D's list of supported Measures
        /// </summary>
        /// <inheritdoc cref="IAvizo2DConnectionService.GetRecipeMeasureList(CancellationToken)"/>
        public ICommandResult<IList<string>> GetRecipeMeasureList(CancellationToken cancellationToken)
        {
            // Unlike the other queries, this one has no overload that takes a connection, so
            // measures are always read through Connection.
            CurrentState = ServiceState.Running;

            // A new result is created on each call, so a later call never overwrites a result
            // already handed back to a caller.
            var commandResult = new MeasureListResult();
            protocol.GetRecipeMeasureList(cancellationToken, Connection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        /// <summary>
        ///  Get supported input type
        /// </summary>
        public ICommandResult<InputType?> GetSupportedInput(CancellationToken cancellationToken)
        {
            return GetSupportedInputInternal(cancellationToken, Connection);
        }

        /// <summary>
        ///  Get supported input type
        /// </summary>
        public ICommandResult<InputType?> GetSupportedInput(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            return GetSupportedInputInternal(cancellationToken, avizo2DConnection);
        }

        /// <summary>
        /// Get A<sup>2</sup>D version
        /// </summary>
        public ICommandResult<Version> GetVersion(CancellationToken cancellationToken)
        {
            return GetVersionInternal(cancellationToken, Connection);
        }

        /// <summary>
        /// Get A<sup>2</sup>D version
        /// </summary>
        public ICommandResult<Version> GetVersion(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            return GetVersionInternal(cancellationToken, avizo2DConnection);
        }

        /// <summary>
        ///  Check if output csv format can be expected to be combined
        /// </summary>
        public ICommandResult<bool?> IsCombinedCSVSupported(CancellationToken cancellationToken)
        {
            return IsCombinedCSVSupportedInternal(cancellationToken, Connection);
        }

        /// <summary>
        /// Check if output csv format can be expected to be combined
        /// </summary>
        public ICommandResult<bool?> IsCombinedCSVSupported(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            return IsCombinedCSVSupportedInternal(cancellationToken, avizo2DConnection);
        }

        /// <summary>
        /// Check if Connection is ready for a tile Recipe
        /// </summary>
        /// <inheritdoc cref="IAvizo2DConnectionService.IsConnectionReady(CancellationToken)"/>
        public ICommandResult<bool?> IsConnectionReady(CancellationToken cancellationToken)
        {
            return IsConnectionReadyRecipeInternal(cancellationToken, Connection);
        }

        /// <inheritdoc cref="IsConnectionReady(CancellationToken)"/>
        public ICommandResult<bool?> IsConnectionReady(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            return IsConnectionReadyRecipeInternal(cancellationToken, avizo2DConnection);
        }

        /// <inheritdoc cref="IAvizo2DConnectionService.ProcessTileRecipe" />
        public ICommandResult<bool?> ProcessTileRecipe(Func<int, string> generateA2DFile, CancellationToken cancellationToken)
        {
            CurrentState = ServiceState.Running;

            // generateA2DFile is passed on unchanged. The protocol decides when to call it and
            // with which int argument.
            var commandResult = new RecipeProcessingResult();
            protocol.ProcessTileRecipe(generateA2DFile, cancellationToken, Connection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        /// <summary>
        /// All the private helpers follow the same pattern: set Running, let the protocol fill a
        /// new typed result, set Idle. The concrete type is returned through the interface; for
        /// example, LinearUnitResult goes back as ICommandResult&lt;LinearUnit&gt;.
        /// </summary>
        private LinearUnitResult GetDefaultUnitInternal(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            CurrentState = ServiceState.Running;

            var commandResult = new LinearUnitResult();
            protocol.GetDefaultUnit(cancellationToken, avizo2DConnection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        private IntResult GetMaxResolutionInternal(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            CurrentState = ServiceState.Running;

            var commandResult = new IntResult();
            protocol.GetMaxResolution(cancellationToken, avizo2DConnection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        private InputTypeResult GetSupportedInputInternal(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            CurrentState = ServiceState.Running;

            var commandResult = new InputTypeResult();
            protocol.GetSupportedInput(cancellationToken, avizo2DConnection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        private VersionResult GetVersionInternal(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            CurrentState = ServiceState.Running;

            var commandResult = new VersionResult();
            protocol.GetVersion(cancellationToken, avizo2DConnection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        private BoolResult IsCombinedCSVSupportedInternal(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            CurrentState = ServiceState.Running;

            var commandResult = new BoolResult();
            protocol.IsCombinedCSVSupported(cancellationToken, avizo2DConnection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        private BoolResult IsConnectionReadyRecipeInternal(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection)
        {
            CurrentState = ServiceState.Running;

            var commandResult = new BoolResult();
            protocol.IsConnectionReady(cancellationToken, avizo2DConnection, commandResult);

            CurrentState = ServiceState.Idle;

            return commandResult;
        }

        /// <summary>
        /// Fires property changed event
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            // The named property is raised first, so bindings see that change before the derived
            // notifications below.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // IsReady depends on both CurrentState and Connection, so a change to either one also
            // raises CurrentStateChanged and an IsReady notification. The recursive call passes
            // IsReady, which fails this test, so the recursion stops after one level.
            if (propertyName == nameof(CurrentState) || propertyName == nameof(Connection))
            {
                OnStatusChanged();
                OnPropertyChanged(nameof(IsReady));
            }
        }

        private void OnStatusChanged()
        {
            // Passes the new value only. Listeners receive no previous state.
            CurrentStateChanged?.Invoke(this, CurrentState);
        }

        private void Connection_SettingsChanged(object sender, IAvizo2DInstanceSettings e)
        {
            // With no connectivity, the service state is None whatever the connection's own state
            // is.
            if (Connection.ConnectionSettings.Connectivity == ConnectionType.None)
            {
                CurrentState = ServiceState.None;
            }
            else if (Connection.State != ConnectionState.Running)
            {
                // Reached only when connectivity is set and the connection is not Running. While
                // the connection is Running, CurrentState is left as it was.
                CurrentState = ServiceState.Idle;
            }

            // Raised on every settings change, even when CurrentState did not change, so
            // CurrentStateChanged and IsReady are announced again each time. When the state did
            // change, CurrentStateChanged fires twice: once from the setter and once here.
            OnPropertyChanged(nameof(Connection));
        }
    }
}
