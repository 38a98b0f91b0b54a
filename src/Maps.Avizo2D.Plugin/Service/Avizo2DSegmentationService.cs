namespace Maps.Avizo2D.Plugin.Service
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using Maps.Avizo2D.Plugin.Configuration;
    using Maps.Avizo2D.Plugin.Microscope;
    using Maps.Avizo2D.Plugin.Properties;
    using Maps.Avizo2D.Plugin.Segmentation;
    using Maps.Avizo2D.Plugin.Segmentation.Interfaces;
    using Maps.Avizo2D.Plugin.Service.Interfaces;
    using Maps.Common.PerseusBase;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Plugins.Manager;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using PerseusCommon = Maps.Common.Services;

    /// <summary>
    /// Service implementation for Avizo2D segmentation.
    /// </summary>
    /// <seealso cref="System.IDisposable" />
    /// <seealso cref="IAvizo2DSegmentationService" />
    internal class Avizo2DSegmentationService : IAvizo2DSegmentationService, IDisposable
    {
        /// <summary>
        /// Regular expression to replace forbiden characters in a file name.
        /// </summary>
        internal static readonly Regex IllegalInFileName = new Regex(
            string.Format(
                "[{0}]",
                    Regex.Escape(new string(Path.GetInvalidFileNameChars()))), RegexOptions.Compiled);

        /// <summary>
        /// Job director service to hook job events.
        /// </summary>
        private readonly IJobDirector jobDirector;

        /// <summary>
        /// Image data service to hook when an acquisition is finished.
        /// </summary>
        private readonly IImageDataService imageDataService;

        /// <summary>
        /// Layers manager service.
        /// </summary>
        private readonly ILayersManagerService layersManagerService;

        /// <summary>
        /// The queued job worker.
        /// </summary>
        private readonly ISegmentationJobWorker segmentationWorker;

        /// <summary>
        /// The application service.
        /// </summary>
        private readonly IApplicationService applicationService;

        /// <summary>
        /// Dialog service.
        /// </summary>
        private readonly IDialogService dialogService;

        /// <summary>
        /// Dialog factory.
        /// </summary>
        private readonly IDialogFactoryService dialogFactoryService;

        /// <summary>
        /// Layer cache.
        /// </summary>
        private readonly ILayerDataCache<Avizo2DLayerParameters> layerDataCache;

        /// <summary>
        /// Registered event handler for job started.
        /// </summary>
        private EventHandler<TileAcquisitionFinishedEventArgs> jobEventHandler;

        /// <summary>
        /// To detect redundant calls.
        /// </summary>
        private bool disposedValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="Avizo2DSegmentationService" /> class.
        /// </summary>
        /// <param name="layerDataCache">Layer data cache.</param>
        /// <param name="segmentationWorker">Segmentation worker service.</param>
        public Avizo2DSegmentationService(
            ILayerDataCache<Avizo2DLayerParameters> layerDataCache,
            ISegmentationJobWorker segmentationWorker)
        {
            // Platform services come from the global locator. Only the layer cache and the worker
            // are supplied by the caller, and only the worker is null-checked.
            this.jobDirector = PerseusCommon.MapsServices.GetService<IJobDirector>();
            this.imageDataService = PerseusCommon.MapsServices.GetService<IImageDataService>();
            this.layersManagerService = PerseusCommon.MapsServices.GetService<ILayersManagerService>();
            this.applicationService = PerseusCommon.MapsServices.GetService<IApplicationService>();
            this.dialogService = PerseusCommon.MapsServices.GetService<IDialogService>();
            this.dialogFactoryService = PerseusCommon.MapsServices.GetService<IDialogFactoryService>();
            this.layerDataCache = layerDataCache;

            this.segmentationWorker = segmentationWorker ?? throw new ArgumentNullException(nameof(segmentationWorker));
            this.segmentationWorker.Error += this.SegmentationWorker_Error;
            this.segmentationWorker.Warning += this.SegmentationWorker_Warning;

            // Runs before the project events are hooked, so layers of a project that is already
            // open get their parameters at construction. CurrentProjectChanged repeats this for
            // later projects.
            this.SetupLayers();

            this.applicationService.CurrentProjectChanging += this.ApplicationService_CurrentProjectChanging;
            this.applicationService.CurrentProjectChanged += this.ApplicationService_CurrentProjectChanged;
            // The project and job-start subscriptions made here are removed in Dispose(true).
            this.jobDirector.JobStarted += this.OnJobStarted;
        }

        /// <summary>
        /// Determines if this plugin can provide segmentation.
        /// </summary>
        /// <param name="layer">The layer to test for segmentation.</param>
        /// <returns>Return true if this plugin is able to process segmentation for the give layer input.</returns>
        public bool CanServe(ILayer layer)
        {
            // Only tile layers whose plugin is listed in PluginIds qualify. Every other layer type
            // returns false.
            if (layer is ITileLayer tileLayerInfo)
            {
                return MicroscopeDependencies.PluginIds.Contains(tileLayerInfo.PluginGuid);
            }

            return false;
        }

        /// <summary>
        /// Handles warnings occured during the segmentation.
        /// </summary>
        /// <param name="sender">Sender of the warning.</param>
        /// <param name="e">Information of the warning.</param>
        private void SegmentationWorker_Warning(object sender, WarningEventArgs e)
        {
            var messageBox = this.dialogFactoryService.CreateSimpleMessageBoxDialog(
                "Segmentation with Avizo2D",
                e.Warning,
                MessageDialog.ButtonPreset.Ok,
                MessageDialog.DialogIcon.Warning);

            // Shown non-modal, so the call returns without waiting for the user to close the box.
            messageBox.IsModal = false;

            messageBox.ShowDialog();
        }

        /// <summary>
        /// Handles error occured during the segmentation.
        /// </summary>
        /// <param name="sender">Sender of the error.</param>
        /// <param name="e">Information of the error.</param>
        private void SegmentationWorker_Error(object sender, ErrorEventArgs e)
        {
            // The remaining queued jobs are dropped before the message is shown, so no further
            // tile is processed after an error.
            this.segmentationWorker.DequeueAllJobs();

            // If the event carries no exception, the message text is null.
            this.dialogService.ShowMessage(
                "Error during segmentation with Avizo2D",
                e.GetException()?.Message,
                MessageDialog.ButtonPreset.Ok,
                MessageDialog.DialogIcon.Error);
        }

        /// <summary>
        /// Hooking on job started to be able to register task for tiles acquiring.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="jobEventArgs">The job event arguments.</param>
        private void OnJobStarted(object sender, JobEventArgs jobEventArgs)
        {
            try
            {
                // Only tile layer jobs whose layer has a non-blank RecipeFilePath hook tile
                // events. All other jobs leave the service untouched.
                if (jobEventArgs.Job is ITileLayerJob tileLayerJob)
                {
                    var tileLayer = this.layersManagerService.FindLayer(tileLayerJob.TileLayerGuid);
                    if (tileLayer is ITileLayer tileLayerInfo)
                    {
                        var layerParameters = this.layerDataCache.GetParameters(tileLayer);
                        if (layerParameters != null && !string.IsNullOrWhiteSpace(layerParameters.RecipeFilePath))
                        {
                            Log.Info("Current processed tile layer has Avizo2D parameters set properly. Processing this tile layer...");
                            // Characters not allowed in file names are removed from the recipe
                            // name before it becomes a suffix; for example a '?' or '*' is
                            // dropped.
                            string recipeFileNoExt = IllegalInFileName.Replace(Path.GetFileNameWithoutExtension(layerParameters.RecipeFilePath), string.Empty);

                            // The output sits beside the tile folder. For example, tiles at
                            // "...\Layer1" and recipe "Grains.rcp" give "...\Layer1_Grains", and
                            // the new layer is named "<DisplayName>_Grains".
                            string outputDirectoryPath = $"{this.layersManagerService.GetTilesLocation(tileLayerInfo)}_{recipeFileNoExt}";
                            string outputLayerName = $"{tileLayer.DisplayName}_{recipeFileNoExt}";

                            // The output name and directory are fixed when the job starts.
                            // RecipeFilePath is read from the captured parameters object each time
                            // a tile arrives.
                            this.jobEventHandler = (s, e) =>
                            {
                                Log.Info($"{e.FullTileImagePath} is going to be processed by the" +
                                    $" Avizo2D plugin and the Avizo2D application...");

                                this.OnTileAcquisitionAcquired(
                                    e.FullTileImagePath,
                                    layerParameters.RecipeFilePath,
                                    outputLayerName,
                                    outputDirectoryPath);

                                Log.Info($"{e.FullTileImagePath} has been processed by Avizo2D. New layer name: {outputLayerName}");
                            };

                            // The delegate is kept in a field so OnJobFinished can remove this
                            // same instance. A new lambda passed to -= would not match it.
                            this.imageDataService.TileAcquisitionAcquired += this.jobEventHandler;

                            // Completion and stop both end the job, so either one unhooks tile
                            // handling.
                            this.jobDirector.JobCompleted += this.OnJobFinished;
                            this.jobDirector.JobStopped += this.OnJobFinished;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occured while processing the job with the Avizo2D plugin.", ex);
            }
        }

        /// <summary>
        /// Handles the job when it is finished.
        /// </summary>
        /// <param name="sender">The sender of the event.</param>
        /// <param name="e">A <see cref="JobEventArgs"/> that contains the event data.</param>
        private void OnJobFinished(object sender, JobEventArgs e)
        {
            // Undoes all three subscriptions from OnJobStarted. Tiles acquired afterwards are not
            // enqueued until another job starts.
            this.imageDataService.TileAcquisitionAcquired -= this.jobEventHandler;
            this.jobDirector.JobCompleted -= this.OnJobFinished;
            this.jobDirector.JobStopped -= this.OnJobFinished;
        }

        /// <summary>
        /// Enqueue a job for segmentation when acquisition is finished.
        /// </summary>
        /// <param name="fullTileImagePath">The tile path.</param>
        /// <param name="recipeFilePath">Recipe file path.</param>
        /// <param name="newLayerName">A new layer to create during segmentation with Avizo2D.</param>
        /// <param name="outputDirectoryPath">The output directory.</param>
        private void OnTileAcquisitionAcquired(string fullTileImagePath, string recipeFilePath, string newLayerName, string outputDirectoryPath)
        {
            // Each acquired tile is enqueued as its own one-job batch.
            this.segmentationWorker.EnqueueJobs(new[]
            {
                new SegmentationJob(fullTileImagePath, recipeFilePath, outputDirectoryPath, newLayerName)
            });
        }

        /// <summary>
        /// Makes sure that all the layers have Avizo2D paramters reserved.
        /// </summary>
        private void SetupLayers()
        {
            // With no open project there are no layers to prepare.
            if (this.applicationService.CurrentProject != null)
            {
                foreach (var layer in this.layersManagerService.GetAllLayers())
                {
                    if (this.CanServe(layer))
                    {
                        // GetOrCreate leaves existing parameters as they are and only adds missing
                        // ones.
                        this.layerDataCache.GetOrCreateParameters(layer);
                    }
                }
            }
        }

        /// <summary>
        /// Handles CurrentProjectChanged event of the ApplicationService.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// A <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            this.SetupLayers();
        }

        /// <summary>
        /// Handles CurrentProjectChanging event of the ApplicationService.
        /// </summary>
        /// <param name="sender">
        /// The source of the event.
        /// </param>
        /// <param name="e">
        /// A <see cref="EventArgs"/> that contains the event data.
        /// </param>
        private void ApplicationService_CurrentProjectChanging(object sender, EventArgs e)
        {
            // Queued jobs refer to the outgoing project's tiles, so they are dropped before the
            // switch.
            if (this.segmentationWorker.IsBusy())
            {
                this.segmentationWorker.DequeueAllJobs();
            }
        }

        #region IDisposable implementation

        /// <summary>
        /// Implements the dispose pattern for garbage purposes.
        /// </summary>
        /// <param name="disposing">True when disposing managed resources, otherwise false when called from the finalizer.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposedValue)
            {
                if (disposing && this.segmentationWorker != null)
                {
                    // The worker is stopped before it is disposed, and only on the managed path.
                    this.segmentationWorker.Stop();
                    this.segmentationWorker.Dispose();
                }

                if (disposing)
                {
                    this.applicationService.CurrentProjectChanging -= this.ApplicationService_CurrentProjectChanging;
                    this.applicationService.CurrentProjectChanged -= this.ApplicationService_CurrentProjectChanged;
                    this.jobDirector.JobStarted -= this.OnJobStarted;
                }

                // Set on both paths, so a second Dispose call does nothing.
                this.disposedValue = true;
            }
        }

        /// <summary>
        /// As part of the dispose pattern, this is the method clients will invoke.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion IDisposable implementation
    }
}
