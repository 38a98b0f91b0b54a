/*
 * Base for typed command results. The reply text arrives through ResultMessage, and each
 * subclass's Converter parses it into ResultObject, Status and ErrorMessage. Every property change
 * first raises PropertyChanged and then the matching specific event. Because Converter runs before
 * MessageReceived, handlers of that event already see the parsed result and final status. Example
 * with IntResult: setting ResultMessage to "12" raises PropertyChanged, then Converter sets
 * ResultObject (PropertyChanged, ResultChanged) and Status Success (PropertyChanged,
 * CommandStatusChanged), and MessageReceived comes last.
 */
using System;
using System.ComponentModel;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;

namespace Maps.Avizo2D.Plugin.Interoperability.Connection
{
    public abstract class CommandResultBase<T> : ICommandResult<T>, INotifyPropertyChanged
    {
        protected T resultObject;

        private CommandStatus status;

        private string resultMessage;

        private string errorMessage;

        protected CommandResultBase()
        {
            // Every result starts as Unknown until Converter sets Success or Fail.
            status = CommandStatus.Unknown;
        }

        public event EventHandler<CommandStatus> CommandStatusChanged;

        public event EventHandler<T> ResultChanged;

        public event EventHandler<string> MessageReceived;

        public event EventHandler<string> ErrorRaised;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Subclasses keep the value in resultObject and must raise
        /// OnPropertyChanged(nameof(ResultObject)) so ResultChanged fires.
        /// </summary>
        public abstract T ResultObject { get; protected set; }


        public CommandStatus Status
        {
            get => status;
            internal set
            {
                if (value != status)
                {
                    status = value;
                    OnPropertyChanged(nameof(Status));
                }
            }
        }

        public string ResultMessage
        {
            get => resultMessage;
            internal set
            {
                // Setting the same text again changes nothing, so Converter is not run a second
                // time for an identical reply.
                if (value != resultMessage)
                {
                    resultMessage = value;
                    OnPropertyChanged(nameof(ResultMessage));
                }
            }
        }

        public string ErrorMessage
        {
            get => errorMessage;
            internal set
            {
                if (value != errorMessage)
                {
                    errorMessage = value;
                    OnPropertyChanged(nameof(ErrorMessage));
                }
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

            // Names are matched against nameof values, so renaming a property keeps the dispatch
            // in step. Any other name raises only PropertyChanged.
            switch (propertyName)
            {
                case nameof(Status):
                    OnCommandStatusChanged();
                    break;
                case nameof(ResultMessage):
                    OnMessageReceived();
                    break;
                case nameof(ResultObject):
                    OnResultChanged();
                    break;
                case nameof(ErrorMessage):
                    OnErrorRaised();
                    break;
            }
        }

        protected void OnCommandStatusChanged()
        {
            CommandStatusChanged?.Invoke(this, status);
        }

        protected void OnResultChanged()
        {
            ResultChanged?.Invoke(this, resultObject);
        }

        protected void OnMessageReceived()
        {
            // Parsing happens before the event, so a result can change Status and ErrorMessage,
            // raising their events, while this method is still running.
            Converter();
            MessageReceived?.Invoke(this, resultMessage);
        }

        protected void OnErrorRaised()
        {
            ErrorRaised?.Invoke(this, errorMessage);
        }

        protected abstract void Converter();
    }
}
