// Stand-in for the MAPS SDK's plug-in base classes and services (Maps.Plugins.*): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;

namespace Maps.Plugins.Data.Job
{
    [DataContract(IsReference = true)]
    public abstract class JobBase : IPersistableJob, INotifyPropertyChanged
    {
        private JobState jobState;
        private double progress;

        public event PropertyChangedEventHandler PropertyChanged;

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public Guid PluginGuid { get; set; }

        [DataMember]
        public bool IsScheduled { get; set; }

        [DataMember]
        public JobState JobState
        {
            get => jobState;
            set
            {
                jobState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(JobState)));
            }
        }

        [DataMember]
        public double Progress
        {
            get => progress;
            set
            {
                progress = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Progress)));
            }
        }

        public bool CanBeStarted { get; protected set; }

        public string ErrorMessage { get; protected set; }
    }
}

namespace Maps.Plugins.Data.VisibleLayers
{
    public enum AcquisitionParameterCopyOptions
    {
        Default
    }

    public class TileCopyParameters
    {
        public TileCopyParameters(string displayName, ILayer parent, Fei.Types.Point stagePosition, Guid pluginGuid, AcquisitionParameterCopyOptions options)
        {
            DisplayName = displayName;
            Parent = parent;
            StagePosition = stagePosition;
            PluginGuid = pluginGuid;
            Options = options;
        }

        public string DisplayName { get; }
        public ILayer Parent { get; }
        public Fei.Types.Point StagePosition { get; }
        public Guid PluginGuid { get; }
        public AcquisitionParameterCopyOptions Options { get; }
    }
}

namespace Maps.Plugins.Services
{
    public interface ITileLayerCreationService
    {
        ITileLayer CreateCopyOfTileLayer(Data.VisibleLayers.TileCopyParameters parameters, ITileLayer source);
    }
}

namespace Maps.Plugins.Services.JobEngine
{
    public interface IJobManager
    {
        Guid PluginGuid { get; }
        bool CanServe(IJob job);
        IJob InitializeJob(IJob job);
    }

    /// <summary>Initializes the jobs of one type that MAPS restores from a project.</summary>
    public abstract class JobManagerBase<T> : IJobManager where T : class, IJob
    {
        protected JobManagerBase(Guid pluginGuid, IConfigurationProvider configurationProvider)
        {
            PluginGuid = pluginGuid;
            ConfigurationProvider = configurationProvider;
        }

        public Guid PluginGuid { get; }

        protected IConfigurationProvider ConfigurationProvider { get; }

        public abstract bool CanServe(IJob job);

        public abstract T InitializeJob(T job);

        IJob IJobManager.InitializeJob(IJob job) => InitializeJob(job as T);
    }
}

namespace Maps.Plugins.Services.Layers.DataCache
{
    public interface ILayerDataCache<T> where T : class
    {
        T GetParameters(ILayer layer);
        T GetOrCreateParameters(ILayer layer);
    }

    public interface ITileLayerDataCache<T> : ILayerDataCache<T> where T : class
    {
    }

    /// <summary>Parameters a plug-in keeps for each tile layer, kept with the layer as MAPS does: every cache of the plug-in sees them.</summary>
    public class TileLayerDataCache<T> : ITileLayerDataCache<T> where T : class, new()
    {
        private static readonly Dictionary<(Guid, Guid), T> parameters = new Dictionary<(Guid, Guid), T>();

        public TileLayerDataCache(Guid pluginGuid, IServiceLocator serviceLocator)
        {
            PluginGuid = pluginGuid;
        }

        public Guid PluginGuid { get; }

        public T GetParameters(ILayer layer)
        {
            lock (parameters)
            {
                return layer != null && parameters.TryGetValue((PluginGuid, layer.Guid), out var value) ? value : null;
            }
        }

        public T GetOrCreateParameters(ILayer layer)
        {
            if (layer == null)
            {
                return null;
            }

            lock (parameters)
            {
                if (!parameters.TryGetValue((PluginGuid, layer.Guid), out var value))
                {
                    parameters[(PluginGuid, layer.Guid)] = value = new T();
                }

                return value;
            }
        }
    }
}

namespace Maps.Plugins.ViewModels
{
    public class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }

    public abstract class ViewModelBase : INotifyPropertyChanged, IDisposable
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected virtual void OnDispose(bool disposing)
        {
        }

        public void Dispose()
        {
            OnDispose(true);
        }
    }

    public class MapsCommand : IMapsCommand
    {
        private readonly Action<object> execute;
        private readonly Func<object, bool> canExecute;

        public MapsCommand(Action<object> execute, string name, bool raiseOnUIThread = true)
            : this(execute, (Func<object, bool>)null, name)
        {
        }

        public MapsCommand(Action<object> execute, Func<bool> canExecute, string name, bool raiseOnUIThread = true)
            : this(execute, _ => canExecute(), name)
        {
        }

        public MapsCommand(Action<object> execute, Func<object, bool> canExecute, string name)
        {
            this.execute = execute;
            this.canExecute = canExecute;
            Name = name;
        }

        public string Name { get; }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute?.Invoke(parameter) ?? true;

        public virtual void Execute(object parameter) => execute(parameter);

        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class MapsAsyncCommand : MapsCommand, IMapsAsyncCommand
    {
        public MapsAsyncCommand(Action<object> execute, string name, bool raiseOnUIThread = true)
            : base(p => Task.Run(() => execute(p)), name, raiseOnUIThread)
        {
        }
    }

    /// <summary>A settings tab of MAPS: its view, its owner and its view model.</summary>
    public class SettingsTabControlPlugin
    {
        public SettingsTabControlPlugin(object view, Guid pluginGuid, string resourceKey, object viewModel)
        {
            View = view;
            PluginGuid = pluginGuid;
            ResourceKey = resourceKey;
            ViewModel = viewModel;
        }

        public object View { get; }
        public Guid PluginGuid { get; }
        public string ResourceKey { get; }
        public object ViewModel { get; }
    }
}

namespace Maps.Plugins.ViewModels.Validation.Base
{
    public class RuleCollection
    {
        private readonly List<(string Property, Func<string> Message, Func<bool> IsValid)> rules = new List<(string, Func<string>, Func<bool>)>();

        public void Add(string propertyName, Func<string> message, Func<bool> isValid) => rules.Add((propertyName, message, isValid));

        /// <summary>Gets the messages of the rules of a property that do not hold.</summary>
        public IEnumerable<string> Validate(string propertyName) =>
            rules.Where(r => r.Property == propertyName && !r.IsValid()).Select(r => r.Message());

        public IEnumerable<string> Properties => rules.Select(r => r.Property).Distinct();
    }

    public abstract class ValidationViewModelBase : ViewModelBase, IDataErrorInfo
    {
        protected RuleCollection Rules { get; } = new RuleCollection();

        public string this[string columnName] => Rules.Validate(columnName).FirstOrDefault();

        public string Error => string.Join(Environment.NewLine, Rules.Properties.SelectMany(Rules.Validate));

    }
}

namespace Maps.Plugins.ViewModels.Messaging
{
    public interface IEventAggregator
    {
        void BeginPublishOnUIThread(object message);
    }

    public class MainTabControlViewModelStatusChanged
    {
        public MainTabControlViewModelStatusChanged(bool isSettingsSaved)
        {
            IsSettingsSaved = isSettingsSaved;
        }

        public bool IsSettingsSaved { get; }
    }
}

namespace Maps.Plugins.Views.Services.DialogFactoryService.Dialogs
{
    /// <summary>A dialog whose content is its own view model; MAPS shows it through its dialog service.</summary>
    public abstract class DialogViewModel : Maps.Plugins.ViewModels.ViewModelBase, IDialogViewModel
    {
        public string Title { get; protected set; }

        public void ShowDialog()
        {
            MapsServices.GetService<IDialogService>().ShowCustomDialog(this);
        }

        /// <summary>Closes the dialog's window.</summary>
        public virtual void Close()
        {
        }
    }
}

namespace Maps.Plugins.ViewModels
{
    public enum ApplySettingsResult
    {
        Success,
        Failed
    }
}
