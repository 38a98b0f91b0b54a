/*
 * Service-level facade over the analyzer connection. Each query returns an ICommandResult, and
 * several of these have nullable payloads such as int?, bool? or InputType?. Those leave room for
 * no value apart from a real zero or false. Most queries have two overloads, one without a
 * connection argument and one taking an IAvizo2DConnection. CurrentState reports None, Idle or
 * Running, and CurrentStateChanged carries each new state.
 */
using System.ComponentModel;
using System.Collections.Generic;
using System.Threading;
using Fei.Types;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;

namespace Maps.Avizo2D.Plugin.Service.Interfaces
{
    public interface IAvizo2DConnectionService : INotifyPropertyChanged
    {
        IAvizo2DConnection Connection { get; }
        ServiceState CurrentState { get; }
        bool IsReady { get; }
        ICommandResult<LinearUnit> GetDefaultUnit(CancellationToken cancellationToken);
        ICommandResult<LinearUnit> GetDefaultUnit(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection);
        ICommandResult<int?> GetMaxResolution(CancellationToken cancellationToken);
        ICommandResult<int?> GetMaxResolution(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection);
        /// <summary>
        /// Has no overload that takes a connection; ProcessTileRecipe is the only other query like
        /// this.
        /// </summary>
        ICommandResult<IList<string>> GetRecipeMeasureList(CancellationToken cancellationToken);
        ICommandResult<InputType?> GetSupportedInput(CancellationToken cancellationToken);
        ICommandResult<InputType?> GetSupportedInput(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection);
        ICommandResult<System.Version> GetVersion(CancellationToken cancellationToken);
        ICommandResult<System.Version> GetVersion(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection);
        ICommandResult<bool?> IsCombinedCSVSupported(CancellationToken cancellationToken);
        ICommandResult<bool?> IsCombinedCSVSupported(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection);
        ICommandResult<bool?> IsConnectionReady(CancellationToken cancellationToken);
        ICommandResult<bool?> IsConnectionReady(CancellationToken cancellationToken, IAvizo2DConnection avizo2DConnection);
        /// <summary>
        /// Takes the same int-to-string callback as the protocol's ProcessTileRecipe and yields a
        /// bool?.
        /// </summary>
        ICommandResult<bool?> ProcessTileRecipe(System.Func<int, string> generateA2DFile, CancellationToken cancellationToken);
        void Close();

        event System.EventHandler<ServiceState> CurrentStateChanged;
    }
}
