/*
 * Result of one analyzer command: status, typed result, message and error text, each with its own
 * event, plus property-change notification for binding.
 */
using System.ComponentModel;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces
{
    public interface ICommandResult<T> : INotifyPropertyChanged
    {
        CommandStatus Status { get; }
        T ResultObject { get; }
        string ResultMessage { get; }
        string ErrorMessage { get; }
        event System.EventHandler<CommandStatus> CommandStatusChanged;
        event System.EventHandler<T> ResultChanged;
        event System.EventHandler<string> MessageReceived;
        event System.EventHandler<string> ErrorRaised;
    }
}
