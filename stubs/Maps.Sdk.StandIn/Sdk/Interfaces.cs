// Stand-in for the MAPS SDK's plug-in interfaces (Maps.Plugins.Interfaces.*): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Input;
using Maps.Common;
using Maps.Common.PerseusBase;
using Maps.Common.Types;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;

namespace Maps.Plugins.Interfaces
{
    public interface IServiceLocator
    {
        T GetService<T>() where T : class;
        IEnumerable<T> GetServices<T>() where T : class;
    }

    /// <summary>An application state a plug-in may impose (none here).</summary>
    public interface IApplicationState
    {
    }

    public interface IPluginFactory
    {
        Guid PluginGuid { get; }
        string DisplayName { get; }
        bool Active { get; }
        void Initialize(IServiceLocator serviceFactory);
        T GetService<T>() where T : class;
        IEnumerable<T> GetServices<T>() where T : class;
        void Close();
    }

    public interface IMapsCommand : ICommand
    {
        void RaiseCanExecuteChanged();
    }

    public interface IMapsAsyncCommand : IMapsCommand
    {
    }

    public interface ILayer : INotifyPropertyChanged
    {
        Guid Guid { get; }
        string DisplayName { get; }
        Guid PluginGuid { get; }
    }

    public interface IVisibleLayer : ILayer
    {
        Length Width { get; }
        Length Height { get; }
    }

    public interface IChannelDefinition
    {
        Guid Guid { get; }
        string DisplayName { get; }
        Guid GroupGuid { get; set; }
        bool IsVisible { get; set; }
        double UserMinPixelIntensity { get; set; }
        double UserMaxPixelIntensity { get; set; }
    }

    public interface IMultiChannelVisibleLayer : IVisibleLayer
    {
        ObservableCollection<IChannelDefinition> ChannelDefinitions { get; }
        int ReferenceChannelIndex { get; }
    }

    public interface IImageLayer : IMultiChannelVisibleLayer
    {
        int WidthInPixels { get; }
        int HeightInPixels { get; }
    }

    public interface ITile
    {
        bool Acquired { get; }
    }

    public interface ITileLayer : IMultiChannelVisibleLayer
    {
        int Rows { get; }
        int Columns { get; }
        /// <summary>Tiles by [column, row].</summary>
        ITile[,] Tiles { get; }
        int DisplayPlaneIndex { get; }
        uint TimeFrames { get; }
        Length TileHfw { get; }
        Length TileVfw { get; }
        int TilePixelWidth { get; }
        int TilePixelHeight { get; }
        double HorizontalOverlap { get; }
        double VerticalOverlap { get; }
        bool AllTilesAreAcquired { get; }
        bool HasAcquiredTiles { get; }
        LayerPixelFormat PixelFormat { get; set; }
        Guid RegistrationOverrideLayer { get; set; }
        StagePosition StagePosition { get; }
        void GetScanResolution(out int width, out int height);
        void ClearChannels();
        void AddChannel(IChannelDefinition channel);
    }

    public static class TileLayerExtensions
    {
        /// <summary>Counts the acquired tile images, one per channel.</summary>
        public static int CountAcquiredTiles(this ITileLayer layer) => CountVisibleAcquiredTiles(layer) * layer.ChannelDefinitions.Count;

        /// <summary>Counts the acquired tiles.</summary>
        public static int CountVisibleAcquiredTiles(this ITileLayer layer)
        {
            var count = 0;
            foreach (var tile in layer.Tiles)
            {
                count += tile.Acquired ? 1 : 0;
            }

            return count;
        }
    }

    public interface IAnnotationLayer : ILayer
    {
        IList<Fei.Types.Point> Outline { get; }
    }

    public interface IAnnotationManager
    {
        Guid PluginGuid { get; }
        string DisplayName { get; }
        string AnnotationDefaultName { get; }
        bool CanServe(IAnnotationLayer layer);
        bool OnCreateNewAnnotationLayer(IAnnotationLayer layer);
    }

    public interface ITileLayerJob : IJob
    {
        Guid TileLayerGuid { get; }
    }

    public interface IAcquisitionJob : IJob
    {
    }

    public interface IMicroscopeManager
    {
        Guid PluginGuid { get; }
        MicroscopeConnectionState ConnectionState { get; }
        event EventHandler ConnectionStateChanged;
    }
}

namespace Maps.Plugins.Interfaces.Controls
{
    public interface ITileLayerMainEditControl
    {
        string Header { get; }
        Guid PluginGuid { get; }
        System.Windows.Controls.Control Control { get; }
        bool CanServe(ITileLayer layer);
    }
}

namespace Maps.Plugins.Interfaces.Workflow
{
    /// <summary>A workflow a plug-in enforces (none here).</summary>
    public interface IWorkflow
    {
    }

    /// <summary>Creates workflows (none here).</summary>
    public interface IWorkflowCreator
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.DataImportService
{
    public interface IProgressTracker
    {
        void UpdateMessage(string message);
        void UpdateProgress(double progress);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProject
    {
        string FileSystemLocation { get; }
    }

    public interface IApplicationService
    {
        bool IsOfflineViewer { get; }
        IProject CurrentProject { get; }
        event EventHandler CurrentProjectChanging;
        event EventHandler CurrentProjectChanged;
    }

    public interface IConfigurationProvider
    {
        void Register(Guid pluginGuid, string displayName);
        T GetSettings<T>(Guid pluginGuid, IDataContractSurrogate surrogate = null) where T : class;
        void StoreSettings<T>(Guid pluginGuid, T settings) where T : class;
        string GetPluginProjectFolder(Guid pluginGuid);
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
        event EventHandler CurrentLayerChanged;
    }

    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
    }

    public class TileLayerEventArgs : EventArgs
    {
        public TileLayerEventArgs(ITileLayer layer)
        {
            Layer = layer;
        }

        public ITileLayer Layer { get; }
    }

    public interface ILayersManagerService
    {
        event EventHandler<TileLayerEventArgs> TileLayerReset;
        ILayer FindLayer(Guid layerGuid);
        ILayer FindParent(Guid layerGuid);
        IEnumerable<ILayer> GetAllLayers();
        string GetTilesLocation(ITileLayer layer);
        Guid? CreatePyramidImageFrom(string imagePath, IImageLayer sourceLayer, IProgressTracker tracker, CancellationToken token, ref string errorMessage);
        ILayer CreateLayerGroup(string displayName, ILayer parent);
        IAnnotationLayer CreateAnnotationLayer(string displayName, ILayer parent, Guid pluginGuid, IList<Fei.Types.Point> outline);
    }

    public interface IImagePyramid
    {
        System.Drawing.Size ImageSize { get; }
        /// <summary>Reads the pixels of one channel, row after row, 8 or 16 bits a pixel.</summary>
        byte[] ReadChannel(int channelIndex, out int bitsPerPixel);
    }

    public class TileAcquisitionFinishedEventArgs : EventArgs
    {
        public Guid TileLayerGuid { get; set; }
        public int Row { get; set; }
        public int Column { get; set; }
        public int Plane { get; set; }
        public int Channel { get; set; }
        public string FullTileImagePath { get; set; }
    }

    public interface IImageDataService
    {
        event EventHandler<TileAcquisitionFinishedEventArgs> TileAcquisitionAcquired;
        IImagePyramid GetPyramidForLayer(Guid layerGuid);
        string GetTileFilePath(Guid layerGuid, int row, int column, int channel);
        bool HasTileImage(Guid layerGuid, int row, int column, int plane, int channel, int timeFrame);
        void TileStarted(Guid layerGuid, int row, int column);
        void TileAcquired(string imagePath, Guid layerGuid, int row, int column, int plane, int channel, int timeFrame, object metadata, bool isPreview, object tag);
        void TileFinished(Guid layerGuid, int row, int column);
    }

    public interface IAcquisitionJobDirector
    {
        JobState State { get; }
        IJob CurrentJob { get; }
        event EventHandler<JobEventArgs> JobStarted;
        event EventHandler<JobEventArgs> JobCompleted;
        event EventHandler<JobEventArgs> JobStopped;
    }

    public interface IProcessingJobDirector
    {
        IJob CurrentJob { get; }
        void QueueJob(IJob job);
    }

    public interface IAddJobEngineService
    {
        void AddJobEngine(IJobEngine engine);
    }

    public interface IHistogramService
    {
        void SetMaxPixelIntensity(Guid channelGuid, double maxIntensity);
    }

    public class LockChangedEventArgs : EventArgs
    {
        public LockChangedEventArgs(Guid key)
        {
            Key = key;
        }

        public Guid Key { get; }
    }

    public interface ILayerLock
    {
        bool IsLocked { get; }
        IDisposable WaitForLock(TimeSpan timeout);
    }

    public interface ILayerLockService
    {
        ILayerLock this[Guid layerGuid] { get; }
        event EventHandler<LockChangedEventArgs> LockChanged;
    }

    public interface IUIPopulationService
    {
        void AddControl(object control);
    }

    public interface IMenuPopulationService
    {
        void RegisterMenuAddon(string menuName, Guid pluginGuid, Func<object, object> createMenu);
    }
}

namespace Maps.Plugins.Interfaces.Services.ViewLookupService
{
    public interface IViewLookupService
    {
        void RegisterView<TViewModel>(Func<object> createView);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public class FilePromptResults
    {
        public Result Result { get; set; }
        public string SelectedFilename { get; set; }
    }

    public class DirectoryPromptResults
    {
        public Result Result { get; set; }
        public string SelectedPath { get; set; }
    }

    public interface IDialogService
    {
        void ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon);
        void ShowUnexpectedError(string message);
        void ShowCustomDialog(IDialogViewModel dialog);
        FilePromptResults PromptForOpenFile(string title, string initialDirectory, string fileName = null, string extensionFilter = null, string defaultExtension = null);
        DirectoryPromptResults PromptForDirectory(string selectedPath, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IDialogFactoryService
    {
        IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon = DialogIcon.Information);
        IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string description);
        IDialogViewModel CreateCustomContentDialog(string title, object content, object alignContentInDialogBottom = null, bool showCancelButton = false);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public interface IDialogViewModel
    {
        string Title { get; }
        void ShowDialog();
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    public enum ButtonPreset
    {
        OK,
        Cancel,
        OKCancel
    }

    public enum DialogIcon
    {
        Information,
        Warning,
        Error
    }

    public enum Result
    {
        None,
        OK,
        Cancel
    }

    public interface IMessageBoxDialogViewModel<out T> : IDialogViewModel
    {
        T Content { get; }
        bool IsModal { get; set; }
        bool IsNotAgainVisible { get; set; }
        bool IsNotAgainChecked { get; }
        Result Result { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents
{
    public interface ISimpleMessageContentViewModel
    {
        string Message { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog
{
    public interface IProgressDialogViewModel<out T> : IDialogViewModel, IDisposable
    {
        T Content { get; }
        bool CancelOnClose { get; set; }
        CancellationToken CancellationToken { get; }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents
{
    public interface IProgressContentViewModel
    {
        string Description { get; set; }
        void UpdateProgress(int percentage);
    }
}
