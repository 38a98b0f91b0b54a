/*
 * Runs Amira-Avizo2D recipe processing for image layers, whole tilesets and tiles as they are
 * acquired, and turns the results into layers and shape annotations. The post-processing paths
 * queue jobs on the processing job director. The live-acquisition path listens for acquired tiles
 * and feeds per-tile jobs to the recipe worker. A set of dictionaries keyed by the result layer
 * GUID holds that layer's lock, wake-up event, cancel source, dialog queue and end flag.
 * LockRecipeLayer fills these entries, and UnlockRecipeLayer clears them only after the end flag
 * has been set, so a result layer stays locked until acquisition has ended and its queued jobs are
 * done.
 */
using Fei.Types;
using Maps.Avizo.Common.Helpers;
using Maps.Avizo.Common.Interfaces;
using Maps.Avizo.Common.Locator;
using Maps.Avizo.Common.Types;
using Maps.Avizo2D.Plugin.Configuration;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Microscope;
using Maps.Avizo2D.Plugin.Properties;
using Maps.Avizo2D.Plugin.RecipeProcessing;
using Maps.Avizo2D.Plugin.RecipeProcessing.Events;
using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using Maps.Common.Extensions;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.Data.VisibleLayers;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DataImportService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.Services.Layers.DataCache;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Maps.Avizo2D.Plugin.Service
{
    /// <summary>
    /// Serves recipe processing requests and owns the per-result-layer lock state that links
    /// acquisition events, worker callbacks and callers waiting for the end of processing.
    /// </summary>
    internal class RecipeProcessingService : IRecipeProcessingService, IDisposable
    {
        /// <summary>
        /// Most collaborators are fetched from the MapsServices locator in the constructor; only
        /// the data cache, worker, layers-creator factory and connection service are injected.
        /// </summary>
        private readonly IConfigurationProvider configurationProvider;
        private readonly IAcquisitionJobDirector jobDirector;
        private readonly IProcessingJobDirector processingJobDirector;
        private readonly IImageDataService imageDataService;
        private readonly ILayersManagerService layersManagerService;
        private readonly IApplicationService applicationService;
        private readonly IDialogService dialogService;
        private readonly IDialogFactoryService dialogFactoryService;
        private readonly IHistogramService histogramService;
        private readonly IDispatcherService dispatcherService;
        private readonly IAvizo2DConnectionService a2dConnectionService;
        private readonly ILayerDataCache<Avizo2DLayerParameters> layerDataCache;
        private readonly IRecipeProcessingJobWorker recipeProcessingJobWorker;
        private readonly Func<LinearUnit, IAvizoLayersCreator> layersCreatorFunc;
        /// <summary>
        /// End flag per locked result layer: false while acquisition may still add tiles, true once
        /// processing may end; UnlockRecipeLayer does nothing while it is false.
        /// </summary>
        private readonly Dictionary<Guid, bool> layerProcessingEndMap = new Dictionary<Guid, bool>();
        /// <summary>
        /// Lock handle from the layer lock service, disposed when the layer is unlocked.
        /// </summary>
        private readonly Dictionary<Guid, IDisposable> layerLockMap = new Dictionary<Guid, IDisposable>();
        /// <summary>
        /// Signalled and disposed on unlock so that WaitRecipeProcessingEndingAsync callers wake
        /// up.
        /// </summary>
        private readonly Dictionary<Guid, AutoResetEvent> layerEventMap = new Dictionary<Guid, AutoResetEvent>();
        /// <summary>
        /// Warning status types the user asked not to see again for this layer.
        /// </summary>
        private readonly Dictionary<Guid, List<RecipeProcessingStatusType>> statusManagedByLayerList = new Dictionary<Guid, List<RecipeProcessingStatusType>>();
        /// <summary>
        /// Source whose token goes into every TileRecipeProcessingJob queued for the layer, so all
        /// of the layer's jobs share one cancellation.
        /// </summary>
        private readonly Dictionary<Guid, CancellationTokenSource> layerCancelMap = new Dictionary<Guid, CancellationTokenSource>();
        /// <summary>
        /// Per-layer warning dialog queue: the shown tasks, a source that stops pending dialogs,
        /// and a one-slot semaphore that shows dialogs one at a time.
        /// </summary>
        private readonly Dictionary<Guid, (IList<Task> Tasks, CancellationTokenSource CancellationTokenSource, SemaphoreSlim SemaphoreSlim)> showDialogAsyncByLayerList = new Dictionary<Guid, (IList<Task>, CancellationTokenSource, SemaphoreSlim)>();
        /// <summary>
        /// Single, multi and combined-CSV flags for image-layer recipes; GetCommonFeatureOptions
        /// narrows the connection's options against this set before a job is built.
        /// </summary>
        private const Avizo2DFeatureOptions imgLayerFeatureOptions = Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput | Avizo2DFeatureOptions.RecipeProcessingImgLayer_MultiInput | Avizo2DFeatureOptions.RecipeProcessingImgLayer_CombinedCSV;
        /// <summary>
        /// Same flag set for post-acquisition tileset recipes.
        /// </summary>
        private const Avizo2DFeatureOptions postAcqFeatureOptions = Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput | Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput | Avizo2DFeatureOptions.RecipeProcessingPostAcq_CombinedCSV;
        /// <summary>
        /// Same flag set for recipes run while tiles are being acquired.
        /// </summary>
        private const Avizo2DFeatureOptions acquisitionFeatureOptions = Avizo2DFeatureOptions.RecipeProcessingAcquisition_SingleInput | Avizo2DFeatureOptions.RecipeProcessingAcquisition_MultiInput | Avizo2DFeatureOptions.RecipeProcessingAcquisition_CombinedCSV;

        /// <summary>
        /// Holds only the most recently created tile-acquired handler, which is the one JobFinished
        /// detaches.
        /// </summary>
        private EventHandler<TileAcquisitionFinishedEventArgs> jobEventHandler;
        /// <summary>
        /// Job completed/stopped handler of the latest acquisition setup, detached again in
        /// JobFinished.
        /// </summary>
        private EventHandler<JobEventArgs> jobFinishedEventHandler;
        /// <summary>
        /// Keeps the result layer's channels in step with the source layer's channels during
        /// acquisition.
        /// </summary>
        private NotifyCollectionChangedEventHandler channelDefinitionCollectionChangedEventHandler;
        private bool disposedValue;

        public event EventHandler JobStateChanged;

        /// <summary>
        /// The worker is required and is subscribed before anything else. SetupLayers runs once for
        /// a project that is already open, and the project events repeat it later. JobStarted has
        /// two handlers: one starts the recipe setup and one forwards the state change.
        /// </summary>
        public RecipeProcessingService(ILayerDataCache<Avizo2DLayerParameters> layerDataCache, IRecipeProcessingJobWorker recipeProcessingJobWorker, Func<LinearUnit, IAvizoLayersCreator> layersCreatorFunc, IAvizo2DConnectionService a2dConnectionService)
        {
            configurationProvider = MapsServices.GetService<IConfigurationProvider>();
            jobDirector = MapsServices.GetService<IAcquisitionJobDirector>();
            processingJobDirector = MapsServices.GetService<IProcessingJobDirector>();
            imageDataService = MapsServices.GetService<IImageDataService>();
            layersManagerService = MapsServices.GetService<ILayersManagerService>();
            applicationService = MapsServices.GetService<IApplicationService>();
            dialogService = MapsServices.GetService<IDialogService>();
            dialogFactoryService = MapsServices.GetService<IDialogFactoryService>();
            histogramService = MapsServices.GetService<IHistogramService>();
            dispatcherService = MapsServices.GetService<IDispatcherService>();
            this.a2dConnectionService = a2dConnectionService;
            this.layersCreatorFunc = layersCreatorFunc;
            this.layerDataCache = layerDataCache;
            // A null worker throws here, before any event subscription is made.
            this.recipeProcessingJobWorker = recipeProcessingJobWorker ?? throw new ArgumentNullException(nameof(recipeProcessingJobWorker));
            this.recipeProcessingJobWorker.Error += RecipeProcessingWorker_Error;
            this.recipeProcessingJobWorker.Warning += RecipeProcessingWorker_Warning;
            this.recipeProcessingJobWorker.RecipeResultReceived += OnRecipeResultReceived;
            this.recipeProcessingJobWorker.StateChanged += JobDirector_StateChanged;

            SetupLayers();

            applicationService.CurrentProjectChanging += ApplicationService_CurrentProjectChanging;
            applicationService.CurrentProjectChanged += ApplicationService_CurrentProjectChanged;
            jobDirector.JobStarted += OnJobStarted;
            jobDirector.JobStarted += JobDirector_StateChanged;
            jobDirector.JobCompleted += JobDirector_StateChanged;
            jobDirector.JobStopped += JobDirector_StateChanged;
        }

        /// <summary>
        /// Builds a character class from every invalid file-name character of the platform, escaped
        /// for regex; Replace with an empty string strips them, so a recipe name "A|B" gives "AB"
        /// on Windows.
        /// </summary>
        internal static readonly Regex IllegalInFileName = new Regex($"[{Regex.Escape(new string(Path.GetInvalidFileNameChars()))}]", RegexOptions.Compiled);

        /// <summary>
        /// Only tile layers whose plugin GUID is one of the microscope plugin ids are served; image
        /// layers and other layer kinds are refused.
        /// </summary>
        public bool CanServe(ILayer layer)
        {
            return layer is ITileLayer tileLayer && MicroscopeDependencies.PluginIds.Contains(tileLayer.PluginGuid);
        }
        /// <summary>
        /// Returns null unless the input is an image layer and the recipe output exists. The output
        /// is copied, overwriting, beside itself as "&lt;layer display name&gt;_&lt;clean recipe
        /// name&gt;.tif", and the pyramid layer is built from that copy. For layer "Map1" and
        /// recipe "Grain size.rcp" the copy is "Map1_Grain size.tif".
        /// </summary>
        public async Task<ILayer> CreateRecipeResultLayerAsync(Guid inputLayerGuid, string recipeFilePath, string outputImagePath, IProgressTracker tracker, CancellationToken token)
        {
            var inputLayer = layersManagerService.FindLayer(inputLayerGuid);
            var cleanFilename = IllegalInFileName.Replace(Path.GetFileNameWithoutExtension(recipeFilePath), string.Empty);

            if (inputLayer is IImageLayer imageLayer && File.Exists(outputImagePath))
            {
                var dirPath = Path.GetDirectoryName(outputImagePath);

                File.Copy(outputImagePath, Path.Combine(dirPath, imageLayer.DisplayName + "_" + cleanFilename + ".tif"), true);

                string errorMessage = null;
                // Pyramid creation runs on the thread pool and reports failure through the ref
                // error message; any message makes the method log it and return null.
                var layerGuid = await Task.Run(() => layersManagerService.CreatePyramidImageFrom(Path.Combine(dirPath, imageLayer.DisplayName + "_" + cleanFilename + ".tif"), imageLayer, tracker, token, ref errorMessage), token);

                if (!string.IsNullOrEmpty(errorMessage))
                {
                    Log.Error(errorMessage);
                    return null;
                }

                // A null GUID from the layer manager also yields null.
                return !layerGuid.HasValue ? null : layersManagerService.FindLayer(layerGuid.Value);
            }

            return null;
        }

        /// <summary>
        /// Nothing is queued unless the connection reports the image-layer single or multi input
        /// option; the check and queuing run on a pool thread.
        /// </summary>
        public async Task QueueImageRecipeProcessingJobAsync(IImageLayer layer, string recipeFilePath, string measureName, bool visualizeAOI)
        {
            await Task.Run(() =>
            {
                if (a2dConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput | Avizo2DFeatureOptions.RecipeProcessingImgLayer_MultiInput))
                {
                    // The output folder is the plugin project folder plus the layer GUID in "D"
                    // form (hyphenated, no braces), created on demand.
                    var outputDirectory = Path.Combine(configurationProvider.GetPluginProjectFolder(PluginGuidHolder.Guid), layer.Guid.ToString("D"));

                    if (!Directory.Exists(outputDirectory))
                    {
                        Directory.CreateDirectory(outputDirectory);
                    }

                    // GetUniqueFilePath adds a "-n" suffix when a file with this base name already
                    // exists, so an earlier result is not overwritten.
                    var outputImagePath = GetUniqueFilePath(layer, "stitched-layer-" + Path.GetFileNameWithoutExtension(recipeFilePath));

                    // Pixel size is necessary for shape analysis
                    double pixelSize = layer.Width.ToFeiType().GetValue(a2dConnectionService.Connection.InstanceSettings.DefaultUnit) / layer.WidthInPixels;

                    var combinedFeatureOptions = a2dConnectionService.Connection.InstanceSettings.FeatureOptions.GetCommonFeatureOptions(imgLayerFeatureOptions);
                    // The combined measure CSV name also gets a unique suffix in the same layer
                    // folder.
                    var combinedMeasureFile = GetUniqueFilePath(layer, "CombinedMeasure", ".csv");

                    processingJobDirector.QueueJob(new ImageRecipeProcessingJob(a2dConnectionService, recipeFilePath, outputDirectory, layer.Guid, outputImagePath, pixelSize, measureName, visualizeAOI, combinedFeatureOptions, combinedMeasureFile)
                    { DisplayName = "Recipe processing : " + layer.DisplayName });
                }
            });
        }

        /// <summary>
        /// Works like the image variant but is gated on the post-acquisition flags, and no output
        /// folder or file names are prepared here.
        /// </summary>
        public async Task QueueTilesetRecipeProcessingJobAsync(ITileLayer layer, string recipeFilePath, string measureName, bool visualizeAOI)
        {
            await Task.Run(() =>
            {
                if (a2dConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput | Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput))
                {
                    // Per-pixel size comes from one tile: tile horizontal field width in the
                    // default unit divided by tile pixel width.
                    double pixelSize = layer.TileHfw.ToFeiType().GetValue(a2dConnectionService.Connection.InstanceSettings.DefaultUnit) / layer.TilePixelWidth;

                    var combinedFeatureOptions = a2dConnectionService.Connection.InstanceSettings.FeatureOptions.GetCommonFeatureOptions(postAcqFeatureOptions);

                    processingJobDirector.QueueJob(new TilesetRecipeProcessingJob(a2dConnectionService, recipeFilePath, measureName, visualizeAOI, layer.Guid, pixelSize, combinedFeatureOptions)
                    { DisplayName = "Recipe processing : " + layer.DisplayName });
                }
            });
        }

        /// <summary>
        /// Returns (success, error message). A tile job on a tile result layer places the AOIs at
        /// its row and column; every other case uses offset (0,0). Layers that are neither tile nor
        /// image layers fail with a message naming their type, and a missing layer names no type.
        /// </summary>
        public async Task<Tuple<bool, string>> CreateMeasureLayersAsync(Guid recipeLayerGuid, IImageRecipeProcessingJob recipeJob, IProgressTracker tracker, LinearUnit defaultUnit, CancellationToken cancellationToken)
        {
            var resultLayer = layersManagerService.FindLayer(recipeLayerGuid);

            var column = 0;
            var row = 0;
            if (recipeJob is TileRecipeProcessingJob tlJob && resultLayer is ITileLayer)
            {
                column = tlJob.Column;
                row = tlJob.Row;
            }

            double pixelSize;
            if (resultLayer is ITileLayer tileLayer)
            {
                pixelSize = tileLayer.TileHfw.ToFeiType().GetValue(defaultUnit) / tileLayer.TilePixelWidth;
            }
            else if (resultLayer is IImageLayer imageLayer)
            {
                pixelSize = imageLayer.Width.ToFeiType().GetValue(defaultUnit) / imageLayer.WidthInPixels;
            }
            else
            {
                return new Tuple<bool, string>(false, $"Could not create measure layers for layer type {resultLayer?.GetType()}.");
            }

            string sourceMeasureFile = null;
            // The combined CSV is used only when the job has a combined-measure flag and a path;
            // otherwise the per-image CSV is looked up in the output folder.
            if ((recipeJob.FeatureOptions & Avizo2DConstants.CombinedMeasureFeatureOptions) != 0 &&
                !string.IsNullOrWhiteSpace(recipeJob.CombinedMeasureFilePath))
            {
                sourceMeasureFile = Path.Combine(recipeJob.OutputDirectory, recipeJob.CombinedMeasureFilePath);
            }
            else
            {
                var foundFile = Directory.GetFiles(recipeJob.OutputDirectory, RecipeProcessingHelper.ConvertToSupportedFileName(recipeJob.ImageFilePath) + ".img*.csv");
                // Several "<image>.img*.csv" files can match; the longest path wins, then the one
                // that sorts last, so "a.img2.csv" is chosen over "a.img.csv".
                sourceMeasureFile = foundFile.OrderByDescending(x => x.Length).ThenByDescending(x => x).FirstOrDefault();
            }

            if (!string.IsNullOrWhiteSpace(sourceMeasureFile) && File.Exists(sourceMeasureFile))
            {
                // resultLayer is not null here, because the type checks above returned for a
                // missing layer.
                var result = await CreateMeasureLayers(resultLayer.Guid, sourceMeasureFile, pixelSize, tracker, column, row, defaultUnit, cancellationToken);
                var errorString = result ? null : "Error occurred during annotation layer creation for recipe measures. Verify logs.";
                return new Tuple<bool, string>(result, errorString);
            }

            return new Tuple<bool, string>(false, "Could not retrieve measures csv file from recipe processing output directory '" + recipeJob.OutputDirectory + " '");
        }

        /// <summary>
        /// Compares the total pixel count with the limit. One factor is cast to double so the
        /// product cannot overflow int; 4000 x 3000 gives 12,000,000. Any other layer type returns
        /// false.
        /// </summary>
        public bool VerifyLayerResolution(ILayer layer, double maxResolution)
        {
            if (layer is IImageLayer imageLayer)
            {
                var pyramid = imageDataService.GetPyramidForLayer(imageLayer.Guid);
                return (pyramid.ImageSize.Width * (double)pyramid.ImageSize.Height) <= maxResolution;
            }
            else if (layer is ITileLayer tileLayer)
            {
                tileLayer.GetScanResolution(out var layerResolutionX, out var layerResolutionY);
                return layerResolutionX * (double)layerResolutionY <= maxResolution;
            }

            return false;
        }

        /// <summary>
        /// Locks the result layer with the end flag already set, so an unlock can happen as soon as
        /// the worker asks. Each processed tile of this layer advances the tracker by one.
        /// Cancelling the token unsubscribes, drops the layer's queued jobs and unlocks. The
        /// returned action only unsubscribes.
        /// </summary>
        public Action SubscribeToRecipeProcessingProgress(Guid layerResultGuid, CancellationToken token, IProgressTracker tracker)
        {
            LockRecipeLayer(layerResultGuid, true);
            recipeProcessingJobWorker.TileRecipeProcessed += UpdateProgressReport;
            token.Register(() => OnCancel(true));

            return () => OnCancel(false);

            void OnCancel(bool canceled)
            {
                recipeProcessingJobWorker.TileRecipeProcessed -= UpdateProgressReport;
                if (canceled)
                {
                    recipeProcessingJobWorker.DequeueJobs(layerResultGuid);
                    UnlockRecipeLayer(layerResultGuid);
                }
            }

            void UpdateProgressReport(object o, TileRecipeProcessedEventArgs e)
            {
                // Results from other layers, and from jobs whose own token was cancelled, are not
                // counted.
                if (e.InitialJob.LayerGuid == layerResultGuid &&
                    !e.InitialJob.CancelToken.IsCancellationRequested)
                {
                    tracker.UpdateProgress(1);
                    tracker.UpdateMessage($"Recipe processing completed for tile row={e.InitialJob.Row}, col={e.InitialJob.Column}, channel={e.InitialJob.Channel}.");
                }
            }
        }

        /// <summary>
        /// Returns at once when the layer was never locked or has already been unlocked; otherwise
        /// blocks a pool thread until the unlock sets the event or the token fires.
        /// </summary>
        public async Task WaitRecipeProcessingEndingAsync(Guid layerResultGuid, CancellationToken token)
        {
            await Task.Run(() =>
            {
                if (layerEventMap.TryGetValue(layerResultGuid, out var layerEvent))
                {
                    try
                    {
                        WaitHandle.WaitAny(new[] { layerEvent, token.WaitHandle });
                    }
                    catch (ObjectDisposedException)
                    {
                        // The layer was unlocked meanwhile
                    }
                }
            }, token);
        }

        /// <summary>
        /// Creates a new result layer when the GUID is empty or no longer names a tile layer,
        /// otherwise reuses it and its tile folder. Channels are cloned from the source on every
        /// call, after clearing, so repeated calls do not add duplicates.
        /// </summary>
        public ITileLayer GetOrCreateTileLayerResult(ITileLayer tileLayer, string recipeFilePath, Guid resultLayerGuid, out string outputDirectoryPath)
        {
            ITileLayer recipeTileLayer;
            if (resultLayerGuid == Guid.Empty)
            {
                recipeTileLayer = CreateTileLayerResult(tileLayer, recipeFilePath, out outputDirectoryPath) as ITileLayer;
            }
            else if ((recipeTileLayer = layersManagerService.FindLayer(resultLayerGuid) as ITileLayer) == null)
            {
                recipeTileLayer = CreateTileLayerResult(tileLayer, recipeFilePath, out outputDirectoryPath) as ITileLayer;
            }
            else
            {
                outputDirectoryPath = layersManagerService.GetTilesLocation(recipeTileLayer);
            }

            CloneExistingChannels(recipeTileLayer, tileLayer.ChannelDefinitions, tileLayer.ReferenceChannelIndex);
            return recipeTileLayer;
        }

        /// <summary>
        /// Wraps the single job in an array for the worker's batch enqueue.
        /// </summary>
        public void QueueTileRecipeProcessingJob(TileRecipeProcessingJob job)
        {
            recipeProcessingJobWorker.EnqueueJobs(new[] { job });
        }

        /// <summary>
        /// Sets the end flag for a layer that is currently locked; unknown or empty GUIDs are
        /// ignored, so a later UnlockRecipeLayer can go ahead.
        /// </summary>
        private void UpdateUnlockRecipeLayer(Guid layerGuid)
        {
            if (layerGuid != Guid.Empty && layerProcessingEndMap.ContainsKey(layerGuid))
            {
                layerProcessingEndMap[layerGuid] = true;
            }
        }

        /// <summary>
        /// Runs only after the end flag is set. The event is set before it is disposed, so waiters
        /// are released first, and then every per-layer entry is removed so the layer can be locked
        /// again later.
        /// </summary>
        public void UnlockRecipeLayer(Guid layerGuid)
        {
            if (layerGuid != Guid.Empty && layerProcessingEndMap.ContainsKey(layerGuid) && layerProcessingEndMap[layerGuid])
            {
                layerLockMap[layerGuid]?.Dispose();
                layerLockMap.Remove(layerGuid);
                layerEventMap[layerGuid]?.Set();
                layerEventMap[layerGuid]?.Dispose();
                layerEventMap.Remove(layerGuid);
                statusManagedByLayerList.Remove(layerGuid);
                layerCancelMap.Remove(layerGuid);
                layerProcessingEndMap.Remove(layerGuid);
                showDialogAsyncByLayerList.Remove(layerGuid);
            }
        }

        /// <summary>
        /// Adds the layer's entries only on the first call; later calls return the existing cancel
        /// source and leave the end flag unchanged. If the lock cannot be taken, the exception is
        /// thrown before any entry is added. An empty GUID returns null and locks nothing.
        /// </summary>
        internal CancellationTokenSource LockRecipeLayer(Guid layerGuid, bool directUnlock)
        {
            if (layerGuid != Guid.Empty)
            {
                if (!layerLockMap.ContainsKey(layerGuid))
                {
                    // The lock call is an argument of Add, so it runs before the key is added.
                    layerLockMap.Add(layerGuid, GetRecipeLayerLock(layerGuid));
                    layerEventMap.Add(layerGuid, new AutoResetEvent(false));
                    statusManagedByLayerList.Add(layerGuid, new List<RecipeProcessingStatusType>());
                    showDialogAsyncByLayerList.Add(layerGuid, (new List<Task>(), new CancellationTokenSource(), new SemaphoreSlim(1)));
                    layerCancelMap.Add(layerGuid, new CancellationTokenSource());
                    layerProcessingEndMap.Add(layerGuid, directUnlock);
                }

                return layerCancelMap[layerGuid];
            }

            return null;
        }

        /// <summary>
        /// Returns true while the recipe worker has queued jobs and is busy. Otherwise, while the
        /// acquisition director is busy and the processing director's current job is a recipe job,
        /// or an acquisition tile job whose layer has a recipe path, it returns whether that job is
        /// not Running. Every other case returns false.
        /// </summary>
        public bool VerifyRecipeProcessingJobsRunning()
        {
            var currentJob = processingJobDirector.CurrentJob;
            var jobCount = 0;
            recipeProcessingJobWorker.EnumerateJobs(job =>
            {
                jobCount++;
            });

            if (jobCount <= 0 || !recipeProcessingJobWorker.IsBusy())
            {
                if (jobDirector.State == JobState.Busy)
                {
                    if (currentJob is IImageRecipeProcessingJob ||
                        currentJob is ILayerRecipeProcessingJob ||
                        (currentJob is IAcquisitionJob &&
                            currentJob is ITileLayerJob tileLayerJob &&
                            layersManagerService.FindLayer(tileLayerJob.TileLayerGuid) is ITileLayer tileLayer &&
                            layerDataCache.GetParameters(tileLayer)?.RecipeFilePath is string))
                    {
                        return currentJob.JobState != JobState.Running;
                    }
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a path in the layer's output folder. With no "name*ext" file present the plain
        /// name is used. Otherwise the highest numeric suffix found is raised by one: with
        /// "CombinedMeasure.csv" and "CombinedMeasure-2.csv" present the result is
        /// "CombinedMeasure-3.csv", and with only the plain file it is "CombinedMeasure-1.csv".
        /// </summary>
        private string GetUniqueFilePath(ILayer layer, string patternFileName, string extensionFile = ".tif")
        {
            var outputDirectory = Path.Combine(configurationProvider.GetPluginProjectFolder(PluginGuidHolder.Guid), layer.Guid.ToString("D"));
            if (!Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }

            // Build default unique path of file.
            var outputImagePath = patternFileName + extensionFile;

            // Verify if Default unique path exist.
            var pathExisting = Directory.GetFiles(outputDirectory, patternFileName + "*" + extensionFile, SearchOption.TopDirectoryOnly);
            if (pathExisting.Length > 0)
            {
                // Verify if patterns '(-)' and numeric exist
                var pattern = Regex.Escape(patternFileName) + "(-)?([0-9]{0,})" + Regex.Escape(extensionFile) + "$";

                var regexPath = pathExisting.Select(path => new { Input = path, RegexMatch = Regex.Match(Path.GetFileName(path), pattern, RegexOptions.CultureInvariant) })
                                            .Where(kvp => kvp.RegexMatch.Success)
                                            .OrderByDescending(kvp => string.IsNullOrEmpty(kvp.RegexMatch.Groups[2].Value) ? 0 : int.Parse(kvp.RegexMatch.Groups[2].Value))
                                            .FirstOrDefault();

                if (regexPath is object)
                {
                    var match = regexPath.RegexMatch;
                    var nb = 0;

                    if (string.IsNullOrEmpty(match.Groups[2].Value) ||
                        int.TryParse(match.Groups[2].Value, out nb))
                    {
                        nb++;
                        // The replacement is applied to the full path from Directory.GetFiles, so
                        // the folder prefix is kept and only the matched file-name tail changes.
                        outputImagePath = Regex.Replace(regexPath.Input, pattern, $"{patternFileName}-{nb}{extensionFile}");
                    }
                }
            }

            return Path.Combine(outputDirectory, outputImagePath);
        }

        /// <summary>
        /// Warnings are handled on the dispatcher because they may open dialogs and unlock the
        /// layer.
        /// </summary>
        private void RecipeProcessingWorker_Warning(object sender, RecipeProcessingJobWarningEventArgs e)
        {
            dispatcherService.BeginInvoke(() =>
            {
                ShowMessageStatusIfNeeded(e.Type, e.Warning, e.InitialJob.LayerGuid);
            });
        }

        /// <summary>
        /// Errors on jobs whose token was already cancelled are ignored. Otherwise the layer is
        /// forced to its end state and unlocked, its remaining jobs are dropped, and the message is
        /// shown on the dispatcher.
        /// </summary>
        private void RecipeProcessingWorker_Error(object sender, RecipeProcessingJobErrorEventArgs e)
        {
            if (!e.InitialJob.CancelToken.IsCancellationRequested)
            {
                UpdateUnlockRecipeLayer(e.InitialJob.LayerGuid);
                UnlockRecipeLayer(e.InitialJob.LayerGuid);
                recipeProcessingJobWorker.DequeueJobs(e.InitialJob.LayerGuid);
                dispatcherService.BeginInvoke(() =>
                {
                    var exceptionMessages = e.GetException().GetNestedExceptionMessages();
                    dialogService.ShowMessage("Error during recipe processing with Amira-Avizo2D", exceptionMessages, ButtonPreset.OK, DialogIcon.Error);
                });

                // The source layer is reached through the result layer's
                // RegistrationOverrideLayer; when it cannot be found, the result layer itself is
                // passed so JobFinished still detaches the handlers.
                var resultLayer = layersManagerService.FindLayer(e.InitialJob.LayerGuid) as ITileLayer;
                JobFinished(e.InitialJob.LayerGuid, layersManagerService.FindLayer(resultLayer?.RegistrationOverrideLayer ?? Guid.Empty) as ITileLayer ?? resultLayer);
            }
        }

        /// <summary>
        /// A status type enters the per-layer list only when the user ticks "not again", so until
        /// then each warning of that type queues another dialog. Layers that are not locked show
        /// nothing.
        /// </summary>
        private void ShowMessageStatusIfNeeded(RecipeProcessingStatusType type, string message, Guid layerGuid)
        {
            // Show Status for a first occurrence of RecipeProcessingStatusType within the same layer
            if (statusManagedByLayerList.ContainsKey(layerGuid) &&
                !statusManagedByLayerList[layerGuid].Contains(type))
            {
                showDialogAsyncByLayerList[layerGuid].Tasks.Add(CreateTaskShowMessageStatusAsync(showDialogAsyncByLayerList[layerGuid].CancellationTokenSource, showDialogAsyncByLayerList[layerGuid].SemaphoreSlim, message, layerGuid, type));
            }

            // Unlock recipe layer if there is no job for the same layer
            var countJob = 0;
            recipeProcessingJobWorker.EnumerateJobs(job =>
            {
                if (job.LayerGuid == layerGuid)
                {
                    countJob++;
                }
            });
            if (countJob <= 1)
            {
                UnlockRecipeLayer(layerGuid);
            }
        }

        /// <summary>
        /// The per-layer semaphore shows one dialog at a time. Ticking "not again" records the type
        /// and cancels the shared source, so dialogs still queued for that layer stop at the Wait
        /// and are not shown.
        /// </summary>
        private async Task CreateTaskShowMessageStatusAsync(CancellationTokenSource cancellationTokenSource, SemaphoreSlim semaphoreSlim, string message, Guid layerGuid, RecipeProcessingStatusType type)
        {
            await Task.Run(() =>
            {
                IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> messageDialogViewModel = null;
                try
                {
                    semaphoreSlim.Wait(cancellationTokenSource.Token);

                    // Covers a cancellation that happened while this dialog was being released
                    // from the semaphore.
                    cancellationTokenSource.Token.ThrowIfCancellationRequested();

                    messageDialogViewModel = dialogFactoryService
                        .CreateSimpleMessageBoxDialog("Recipe processing with Amira-Avizo2D", message,
                            ButtonPreset.OK, DialogIcon.Warning);
                    messageDialogViewModel.IsModal = true;
                    messageDialogViewModel.IsNotAgainVisible = true;
                    messageDialogViewModel.ShowDialog();
                }
                finally
                {
                    if (messageDialogViewModel is object && messageDialogViewModel.IsNotAgainChecked)
                    {
                        if (statusManagedByLayerList.ContainsKey(layerGuid))
                        {
                            statusManagedByLayerList[layerGuid]?.Add(type);
                        }
                        cancellationTokenSource.Cancel();
                    }
                    semaphoreSlim.Release();
                }
            }, cancellationTokenSource.Token);
        }

        /// <summary>
        /// Reacts only to acquisition jobs on tile layers whose cached parameters carry a recipe
        /// path. Single input takes precedence over multi input and uses micrometers, while multi
        /// input uses nanometers. A failed setup is logged, and the result layer, if its GUID is
        /// known, is forced unlocked.
        /// </summary>
        private void OnJobStarted(object sender, JobEventArgs jobEventArgs)
        {
            Avizo2DLayerParameters avizo2DLayerParameters = null;
            try
            {
                if (jobEventArgs.Job is ITileLayerJob tileJob && tileJob is IAcquisitionJob)
                {
                    var layer = layersManagerService.FindLayer(tileJob.TileLayerGuid);
                    if (layer is ITileLayer tileLayer)
                    {
                        avizo2DLayerParameters = layerDataCache.GetParameters(layer);
                        if (avizo2DLayerParameters != null && !string.IsNullOrWhiteSpace(avizo2DLayerParameters.RecipeFilePath))
                        {
                            if (a2dConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingAcquisition_SingleInput))
                            {
                                SetupRecipeAcquisitionForSingleInput(tileLayer, avizo2DLayerParameters, LinearUnit.Micrometers, a2dConnectionService.Connection.InstanceSettings);
                            }
                            else if (a2dConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingAcquisition_MultiInput))
                            {
                                SetupRecipeAcquisitionForMultipleInputs(tileLayer, avizo2DLayerParameters, LinearUnit.Nanometers, a2dConnectionService.Connection.InstanceSettings);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("An error occurred while processing the job with the Avizo2D plugin.", ex);
                var layerGuid = avizo2DLayerParameters?.ResultLayerGuid ?? Guid.Empty;
                UpdateUnlockRecipeLayer(layerGuid);
                UnlockRecipeLayer(layerGuid);
            }
        }

        /// <summary>
        /// Prepares the result layer, keeps it locked with the end flag unset, and from then on
        /// queues one recipe job per acquired tile image of the source layer. When the acquisition
        /// job completes or stops, JobFinished takes over.
        /// </summary>
        private void SetupRecipeAcquisitionForSingleInput(ITileLayer tileLayer, Avizo2DLayerParameters avizo2DLayerParameters, LinearUnit defaultUnit, IAvizo2DInstanceSettings instanceSettings)
        {
            Log.Info("Current processed tile layer has Avizo2D parameters set properly. Processing this tile layer...");
            var isFirstJob = true;
            var layerResult = GetOrCreateTileLayerResult(tileLayer, avizo2DLayerParameters.RecipeFilePath, avizo2DLayerParameters.ResultLayerGuid, out var outputDirectoryPath);

            // Stored back in the cached parameters, so the next acquisition of this source layer
            // reuses the same result layer.
            avizo2DLayerParameters.ResultLayerGuid = layerResult.Guid;

            channelDefinitionCollectionChangedEventHandler = (s, e) =>
            {
                CloneExistingChannels(layerResult, tileLayer.ChannelDefinitions, tileLayer.ReferenceChannelIndex);
            };
            tileLayer.ChannelDefinitions.CollectionChanged += channelDefinitionCollectionChangedEventHandler;

            var layerResultGuid = layerResult.Guid;
            var layerCancelSource = LockRecipeLayer(layerResultGuid, false);
            var pixelSize = layerResult.TileHfw.ToFeiType().GetValue(defaultUnit) / layerResult.TilePixelWidth;

            // The first job queued for this setup is marked as first and all later ones are not;
            // the flag is captured by the lambda, so it survives between events.
            jobEventHandler = (s, e) =>
            {
                if (e.TileLayerGuid == tileLayer.Guid)
                {
                    Log.Info(e.FullTileImagePath + " is going to be processed by Amira-Avizo2D application...");

                    var combinedFeatureOptions = instanceSettings.FeatureOptions.GetCommonFeatureOptions(acquisitionFeatureOptions);

                    var job = new TileRecipeProcessingJob(e.FullTileImagePath, avizo2DLayerParameters.RecipeFilePath, avizo2DLayerParameters.SelectedMeasure,
                        avizo2DLayerParameters.VisualizeAOI, outputDirectoryPath, layerResultGuid, isFirstJob,
                        pixelSize, e.Row, e.Column, e.Plane, e.Channel, defaultUnit, combinedFeatureOptions, layerCancelSource.Token);

                    QueueTileRecipeProcessingJob(job);

                    Log.Info(e.FullTileImagePath + " has been processed by Avizo2D.");

                    isFirstJob = false;
                }
            };

            jobFinishedEventHandler = (s, e) =>
            {
                JobFinished(layerResultGuid, tileLayer);
            };

            imageDataService.TileAcquisitionAcquired += jobEventHandler;
            jobDirector.JobCompleted += jobFinishedEventHandler;
            jobDirector.JobStopped += jobFinishedEventHandler;
        }

        /// <summary>
        /// Like the single-input setup, but the channel images of one tile are collected and one
        /// job is queued per tile once every channel has arrived, writing into a shared
        /// "CombinedMeasure.csv" in the result tile folder.
        /// </summary>
        private void SetupRecipeAcquisitionForMultipleInputs(ITileLayer tileLayer, Avizo2DLayerParameters avizo2DLayerParameters, LinearUnit defaultUnit, IAvizo2DInstanceSettings instanceSettings)
        {
            Log.Info("Current processed tile layer has Avizo2D parameters set properly. Processing this tile layer...");
            var isFirstJob = true;
            var recipeTileLayer = GetOrCreateTileLayerResult(tileLayer, avizo2DLayerParameters.RecipeFilePath, avizo2DLayerParameters.ResultLayerGuid, out var outputDirectoryPath);

            avizo2DLayerParameters.ResultLayerGuid = recipeTileLayer.Guid;

            var layerResultGuid = recipeTileLayer.Guid;
            var layerCancelSource = LockRecipeLayer(layerResultGuid, false);
            var pixelSize = recipeTileLayer.TileHfw.ToFeiType().GetValue(defaultUnit) / recipeTileLayer.TilePixelWidth;

            var combinedMeasureFile = Path.Combine(outputDirectoryPath, "CombinedMeasure.csv");

            // Keyed by (row, column); the inner map holds image paths by the key chosen by
            // AddImageToOrderedImagePaths.
            var tileImagePathListByTile = new Dictionary<Tuple<int, int>, Dictionary<int, string>>();
            jobEventHandler = (s, e) =>
            {
                if (e.TileLayerGuid == tileLayer.Guid)
                {
                    var tileInfo = new Tuple<int, int>(e.Row, e.Column);
                    if (!tileImagePathListByTile.ContainsKey(tileInfo))
                    {
                        tileImagePathListByTile.Add(tileInfo, new Dictionary<int, string>());
                    }

                    var orderedImagePaths = tileImagePathListByTile[tileInfo];

                    RecipeProcessingHelper.AddImageToOrderedImagePaths(orderedImagePaths, tileLayer, tileLayer.ReferenceChannelIndex, e.Channel, e.FullTileImagePath);

                    // With three channels, the third image of tile (2,5) queues one job whose
                    // paths are sorted by key; the tile entry is then removed so a later pass
                    // starts a new set.
                    if (orderedImagePaths.Count == tileLayer.ChannelDefinitions.Count)
                    {
                        Log.Info($"Tile {e.Row},{e.Column} is going to be processed by the Amira-Avizo2D application...");

                        var combinedFeatureOptions = instanceSettings.FeatureOptions.GetCommonFeatureOptions(acquisitionFeatureOptions);

                        var job = new TileRecipeProcessingJob(orderedImagePaths.OrderBy(x => x.Key).Select(x => x.Value).ToList(), avizo2DLayerParameters.RecipeFilePath,
                            avizo2DLayerParameters.SelectedMeasure, avizo2DLayerParameters.VisualizeAOI, outputDirectoryPath,
                            layerResultGuid, isFirstJob, pixelSize, e.Row, e.Column, e.Plane, 0, combinedMeasureFile, defaultUnit, combinedFeatureOptions, layerCancelSource.Token);

                        QueueTileRecipeProcessingJob(job);

                        isFirstJob = false;
                        tileImagePathListByTile.Remove(tileInfo);
                    }
                }
            };

            jobFinishedEventHandler = (s, e) =>
            {
                JobFinished(layerResultGuid, tileLayer);
            };

            imageDataService.TileAcquisitionAcquired += jobEventHandler;
            jobDirector.JobCompleted += jobFinishedEventHandler;
            jobDirector.JobStopped += jobFinishedEventHandler;
        }

        /// <summary>
        /// Re-raises worker and acquisition director state changes as this service's
        /// JobStateChanged, keeping the original sender.
        /// </summary>
        private void JobDirector_StateChanged(object sender, EventArgs e)
        {
            JobStateChanged?.Invoke(sender, e);
        }

        /// <summary>
        /// Sets the end flag first. The layer is unlocked now only if none of its jobs are queued;
        /// otherwise OnRecipeResultReceived or the warning path unlocks it later. The acquisition
        /// handlers are detached in every case.
        /// </summary>
        private void JobFinished(Guid layerResultGuid, ITileLayer tileLayer)
        {
            UpdateUnlockRecipeLayer(layerResultGuid);
            var countJob = 0;

            recipeProcessingJobWorker.EnumerateJobs(x =>
            {
                if (x.LayerGuid == layerResultGuid)
                {
                    countJob++;
                }
            });
            if (countJob == 0)
            {
                UnlockRecipeLayer(layerResultGuid);
                tileLayer.ChannelDefinitions.CollectionChanged -= this.channelDefinitionCollectionChangedEventHandler;
            }

            imageDataService.TileAcquisitionAcquired -= this.jobEventHandler;
            jobDirector.JobCompleted -= jobFinishedEventHandler;
            jobDirector.JobStopped -= jobFinishedEventHandler;
        }

        /// <summary>
        /// Runs for each tile result. It may update the layer pixel format, resets the channel
        /// display range, builds AOI layers when asked, and attempts an unlock when this layer's
        /// queue is down to one job.
        /// </summary>
        private void OnRecipeResultReceived(object sender, ImageRecipeResultEventArgs<TileRecipeProcessingJob> resultEventArgs)
        {
            var tlJob = resultEventArgs.InitialJob;

            if (tlJob is object)
            {
                if (layersManagerService.FindLayer(tlJob.LayerGuid) is ITileLayer tileLayer)
                {
                    // Only jobs that mark the format dirty re-read the result image; if its header
                    // cannot be read, the format is left as it was.
                    if (tlJob.IsPixelFormatDirty &&
                        ImageUtilities.GetImageParameters(resultEventArgs.ResultPath, out _, out _, out var pixelFormat))
                    {
                        tileLayer.PixelFormat = pixelFormat;
                    }

                    var channel = tileLayer.ChannelDefinitions[tlJob.Channel];
                    // 16- and 32-bit results both get a 0..16-bit-maximum display range; every
                    // other format gets 0..8-bit maximum.
                    if (tileLayer.PixelFormat.BitsPerPixel == RenderingConstants.Max16BitPixelFormatSize ||
                        tileLayer.PixelFormat.BitsPerPixel == RenderingConstants.Max32BitPixelFormatSize)
                    {
                        channel.UserMinPixelIntensity = 0;
                        channel.UserMaxPixelIntensity = RenderingConstants.Max16BitPixelValue;
                        histogramService.SetMaxPixelIntensity(channel.Guid, RenderingConstants.Max16BitPixelValue);
                    }
                    else
                    {
                        channel.UserMinPixelIntensity = 0;
                        channel.UserMaxPixelIntensity = RenderingConstants.Max8BitPixelValue;
                        histogramService.SetMaxPixelIntensity(channel.Guid, RenderingConstants.Max8BitPixelValue);
                    }

                    // If the AOI visualization option is enabled and the measure is an AOI, creates the measure layer as well
                    if (tlJob.VisualizeAOI && Avizo2DConstants.AOIMeasures.Any(s => s.Equals(tlJob.MeasureName, StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Blocks this handler until the annotation layers are built; failures are
                        // only logged as warnings.
                        var measureResult = CreateMeasureLayersAsync(tlJob.LayerGuid, tlJob, null, tlJob.DefaultUnit, CancellationToken.None).Result;

                        if (!measureResult.Item1 && !string.IsNullOrWhiteSpace(measureResult.Item2))
                        {
                            Log.Warning($@"An issue happened while processing tile: " + measureResult.Item2);
                        }
                    }

                    var countJob = 0;
                    recipeProcessingJobWorker.EnumerateJobs(job =>
                    {
                        if (job.LayerGuid == tlJob.LayerGuid)
                        {
                            countJob++;
                        }
                    });

                    if (countJob == 1)
                    {
                        UnlockRecipeLayer(tlJob.LayerGuid);
                    }
                }
            }
        }

        /// <summary>
        /// The result layer is named "&lt;source display name&gt;_&lt;recipe name without illegal
        /// characters&gt;", and its tile folder is returned as the output directory.
        /// </summary>
        private ILayer CreateTileLayerResult(ITileLayer tileLayer, string recipeFilePath, out string outputDirectoryPath)
        {
            var cleanFilename = IllegalInFileName.Replace(Path.GetFileNameWithoutExtension(recipeFilePath), string.Empty);
            var outputLayerName = tileLayer.DisplayName + "_" + cleanFilename;

            var recipeTileLayer = CreateRecipeTileLayer(tileLayer, outputLayerName);

            outputDirectoryPath = layersManagerService.GetTilesLocation(recipeTileLayer);

            return recipeTileLayer;
        }

        /// <summary>
        /// Clears the target's channels first. With the multi-input option only the reference
        /// channel is copied, since a multi-input job writes one result channel. With only single
        /// input every cloneable channel is copied. Copies are ungrouped and visible, and channels
        /// that are not ICloneable are skipped.
        /// </summary>
        private void CloneExistingChannels(ITileLayer newLayer, ICollection<IChannelDefinition> channels, int referenceChannelIndex)
        {
            newLayer.ClearChannels();

            if (a2dConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingAcquisition_MultiInput))
            {
                // ElementAt throws when the reference index is outside the channel collection.
                if (channels.ElementAt(referenceChannelIndex) is ICloneable cloneableChannelDefinition)
                {
                    var channelDefinition = (IChannelDefinition)cloneableChannelDefinition.Clone();
                    channelDefinition.GroupGuid = Guid.Empty;
                    channelDefinition.IsVisible = true;

                    newLayer.AddChannel(channelDefinition);
                }
            }
            else if (a2dConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingAcquisition_SingleInput))
            {
                foreach (var channelDefinition in channels)
                {
                    if (channelDefinition is ICloneable cloneableChannelDefinition)
                    {
                        var channelDefinitionToAdd = (IChannelDefinition)cloneableChannelDefinition.Clone();
                        channelDefinitionToAdd.GroupGuid = Guid.Empty;
                        channelDefinitionToAdd.IsVisible = true;

                        newLayer.AddChannel(channelDefinitionToAdd);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the source tile layer next to it under the same parent and stage position, tagged
        /// with the result plugin GUID.
        /// </summary>
        private ITileLayer CreateRecipeTileLayer(ITileLayer tileLayer, string outputLayerName)
        {
            var parent = layersManagerService.FindParent(tileLayer.Guid);

            var copyParameters = new TileCopyParameters(outputLayerName, parent, tileLayer.StagePosition.ToBaseType(),
                Avizo2DConstants.ResultLayerPluginGuid, AcquisitionParameterCopyOptions.Default);
            var newLayer = MapsServices.Current.GetService<ITileLayerCreationService>().CreateCopyOfTileLayer(copyParameters, tileLayer);

            // Reset so the first result image can set the real format through IsPixelFormatDirty.
            newLayer.PixelFormat = System.Windows.Media.PixelFormats.Default;
            // Links the result back to its source; the error handler uses this link to find the
            // source layer.
            newLayer.RegistrationOverrideLayer = tileLayer.Guid;

            return newLayer;
        }

        /// <summary>
        /// Returns true only when annotation layers were created. A fault while loading AOIs is
        /// logged and gives an empty list, so the method returns false; a cancelled load gives null
        /// and returns false through the token check.
        /// </summary>
        private async Task<bool> CreateMeasureLayers(Guid recipeLayerGuid, string measureFilePath, double pixelSize, IProgressTracker tracker, int column, int row, LinearUnit defaultUnit, CancellationToken token)
        {
            const string OUTPUT_GROUP_NAME = "Standard Shape Analysis";

            var recipeLayer = layersManagerService.FindLayer(recipeLayerGuid) as IVisibleLayer;

            var offsetX = Length.Empty;
            var offsetY = Length.Empty;
            if (recipeLayer is ITileLayer recipeTileLayer)
            {
                // Tile step is the field width minus its overlap part: with a 100 µm tile, 0.1
                // overlap and column 3, the offset is 3 x 90 = 270 µm.
                offsetX = column * (recipeTileLayer.TileHfw.ToFeiType() - (recipeTileLayer.TileHfw.ToFeiType() * recipeTileLayer.HorizontalOverlap));
                offsetY = row * (recipeTileLayer.TileVfw.ToFeiType() - (recipeTileLayer.TileVfw.ToFeiType() * recipeTileLayer.VerticalOverlap));
            }

            var aoiMeasurement = await Task.Run(() => MeasureFileReader.LoadAOIsFrom(measureFilePath, Avizo2DConstants.SeparatorAnalysisFields,
                recipeLayer.Width.ToFeiType(), recipeLayer.Height.ToFeiType(),
                offsetX, offsetY,
                pixelSize, defaultUnit), token)
                                        .ContinueWith(t =>
                                        {
                                            return t.IsFaulted ? HandleTaskException(t.Exception) : t.IsCanceled ? null : t.Result;
                                        });

            IList<AvizoAreaOfInterest> HandleTaskException(Exception exception)
            {
                Log.Error("Error while loading AOIs from A2D", exception);
                return new List<AvizoAreaOfInterest>();
            }

            if (token.IsCancellationRequested || (aoiMeasurement is object && aoiMeasurement.Count == 0))
            {
                return false;
            }

            try
            {
                // Above the configured maximum only the largest shapes are kept: with a limit of
                // 500 and 800 AOIs, the 500 with the greatest area.
                var maxNumberOfShapes = FactoryLocator.Current.GetService<IAvizo2DConfiguration>().AoiNbMax;
                var filteredMeasurement = aoiMeasurement is object && aoiMeasurement.Count > maxNumberOfShapes
                    ? aoiMeasurement.OrderByDescending(x => x.GetArea(defaultUnit)).Take(maxNumberOfShapes).ToList()
                    : aoiMeasurement;

                // Shapes go into a "Standard Shape Analysis" group created under the recipe layer.
                var outputParent = layersManagerService.CreateLayerGroup(OUTPUT_GROUP_NAME, recipeLayer);

                return layersCreatorFunc(defaultUnit).AddLayers(
                    recipeLayer, filteredMeasurement, outputParent,
                    "Shape", tracker, token) != null;
            }
            catch (Exception ex)
            {
                Log.Error("Could not create annotation layers from " + measureFilePath, ex);
                return false;
            }
        }

        /// <summary>
        /// Without an open project nothing is done; otherwise parameters are created in the cache
        /// for every layer this service can serve.
        /// </summary>
        private void SetupLayers()
        {
            if (applicationService.CurrentProject is object)
            {
                foreach (var layer in layersManagerService.GetAllLayers())
                {
                    if (CanServe(layer))
                    {
                        layerDataCache.GetOrCreateParameters(layer);
                    }
                }
            }
        }

        private void ApplicationService_CurrentProjectChanged(object sender, EventArgs e)
        {
            SetupLayers();
        }

        /// <summary>
        /// Queued recipe jobs are dropped before the project switches, and only when the worker is
        /// busy.
        /// </summary>
        private void ApplicationService_CurrentProjectChanging(object sender, EventArgs e)
        {
            if (recipeProcessingJobWorker.IsBusy())
            {
                recipeProcessingJobWorker.DequeueJobs();
            }
        }

        /// <summary>
        /// Waits at most five seconds for the layer lock; every failure, not only a timeout, is
        /// rethrown as a TimeoutException.
        /// </summary>
        private IDisposable GetRecipeLayerLock(Guid layerGuid)
        {
            try
            {
                return MapsServices.GetService<ILayerLockService>()[layerGuid].WaitForLock(TimeSpan.FromSeconds(5));
            }
            catch
            {
                throw new TimeoutException($"Cannot obtain exclusive lock for layer GUID as{layerGuid}");
            }
        }

        /// <summary>
        /// The disposedValue flag makes repeated calls do nothing. It stops and disposes the
        /// worker, then detaches the project and job director handlers attached in the constructor.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (recipeProcessingJobWorker != null)
                    {
                        recipeProcessingJobWorker.Stop();
                        recipeProcessingJobWorker.Dispose();
                    }

                    applicationService.CurrentProjectChanging -= ApplicationService_CurrentProjectChanging;
                    applicationService.CurrentProjectChanged -= ApplicationService_CurrentProjectChanged;
                    jobDirector.JobStarted -= OnJobStarted;
                    jobDirector.JobStarted -= JobDirector_StateChanged;
                    jobDirector.JobCompleted -= JobDirector_StateChanged;
                    jobDirector.JobStopped -= JobDirector_StateChanged;
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
