/*
 * Runs recipe processing over a tiled layer, tile by tile. It finds or creates a result tile
 * layer, then queues one remote job per tile, or per tile and channel, for every acquired input
 * tile not already in the result. It then waits for the recipe processing service to report the
 * end. Progress has one equal share per counted input tile and starts past tiles already in the
 * result, and each UpdateProgress call advances one share. The job's feature options pick
 * single-input or multi-input setup through a delegate chosen once per run. Errors are caught,
 * logged and unlock the result layer, then come back as the returned message.
 */
namespace Maps.Avizo2D.Plugin.RecipeProcessing.JobEngines
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;

    using Maps.Plugins.Interfaces;
    using Maps.Common.Services;
    using Maps.Common.PerseusBase;
    using Maps.Avizo.Common;
    using Maps.Avizo2D.Plugin.Properties;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Avizo2D.Plugin.Interoperability;
    using Maps.Avizo2D.Plugin.Service.Interfaces;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Events;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;

    public class TilesetRecipeProcessingJobEngine : BaseRecipeProcessingJobEngine<TilesetRecipeProcessingJob>, Plugins.Interfaces.Services.DataImportService.IProgressTracker
    {
        private JobState jobState;
        private double progress;

        /// <summary>
        /// Resolved through MapsServices on every access rather than held in fields.
        /// </summary>
        private IImageDataService imageDataService => MapsServices.GetService<IImageDataService>();
        private ILayersManagerService layersManagerService => MapsServices.GetService<ILayersManagerService>();

        /// <summary>
        /// A new Guid is built on every access, but always from the same string, so the value never
        /// changes.
        /// </summary>
        public override Guid EngineGuid => new Guid("{A0E23851-FC91-41B4-9413-C7C3C713A16F}");

        /// <summary>
        /// Only a real change is copied onto the current job and announced through OnStateChanged.
        /// </summary>
        public override JobState State
        {
            get { return jobState; }
            internal set
            {
                if (value != jobState)
                {
                    jobState = value;
                    this.CurrentRecipeProcessingJob.JobState = value;
                    this.OnStateChanged();
                }
            }
        }

        /// <summary>
        /// An unchanged value is ignored; otherwise the job's Progress is updated before
        /// OnProgressChanged fires.
        /// </summary>
        public override double Progress
        {
            get { return progress; }
            protected set
            {
                if (!progress.Equals(value))
                {
                    progress = value;
                    this.CurrentRecipeProcessingJob.Progress = value;
                    this.OnProgressChanged();
                }
            }
        }

        protected override string ErrorMessage => $"Could not perform tile recipe processing for layer guid '{this.CurrentRecipeProcessingJob.LayerGuid}'.";

        public TilesetRecipeProcessingJobEngine(IAvizo2DConnectionService avizo2DConnectionService, IRecipeProcessingService recipeProcessingService) : base(avizo2DConnectionService, recipeProcessingService)
        {

        }

        /// <summary>
        /// Returns null both on success and when cancellation is seen. On failure it returns the
        /// caught exception's message or a fixed message.
        /// </summary>
        protected override async Task<string> PerformRecipeProcessingAsync()
        {
            string errorMessage = null;

            // A missing layer or one that is not a tile layer ends with a fixed message, and no
            // work is done.
            var layer = this.layersManagerService.FindLayer(this.CurrentRecipeProcessingJob.LayerGuid) as ITileLayer;
            if (layer != null)
            {
                ITileLayer layerResult = null;

                /// <summary>
                /// Cached reference to unsubscribe method - Attention to the thread running this job!
                /// </summary>
                Action unsubscribeWhenFinish = null;

                // The connection must report the job's feature options; if it does not, only a
                // message is returned.
                if (avizo2DConnectionService.Connection.HasFeatureOption(this.CurrentRecipeProcessingJob.FeatureOptions))
                {
                    try
                    {
                        // Uses the same rule as the chosen setup method: all acquired tiles for
                        // single input, visible acquired tiles for multi input.
                        double tilesAcquired = CountTilesAcquiredForLayer(layer);

                        this.progressStep = 0;
                        this.progressRange = 1.0 / tilesAcquired;

                        // Throws when neither input mode is both requested and supported. The
                        // exception lands in the catch below before any result layer is created,
                        // so the unlock call gets Guid.Empty.
                        DeterminateConnectionType(out SetupJobRecipeProcessingJob currentSetupMethod);

                        //this code will manipulate layers and layer descriptions, therefore it must be inside dispatcher invoke calls.
                        this.CurrentActivityDescription = "Creating recipe result as tile layer...";
                        layerResult = this.recipeProcessingService.GetOrCreateTileLayerResult(layer, this.CurrentRecipeProcessingJob.RecipeFilePath, this.CurrentRecipeProcessingJob.ResultLayerGuid, out var rootOutputDirectory);

                        // The output directory of the result layer is stored on the job and passed
                        // to every queued tile job.
                        this.CurrentRecipeProcessingJob.OutputDirectory = rootOutputDirectory;

                        //set the result guid... perseus will update the job properties in all the devices sharing this engine
                        this.CurrentRecipeProcessingJob.ResultLayerGuid = layerResult.Guid;
                        this.CurrentActivityDescription = $"Recipe result layer named {layerResult.DisplayName} created successfully.";

                        //count the tiles acquired from result to determine progress according to image recipe processing step
                        var tilesAcquiredResult = CountTilesAcquiredForLayer(layerResult);
                        // Starts past tiles already present in the result. For example, 10 input
                        // tiles and 4 result tiles give a share of 0.1, progress 0.5 and step 5.
                        this.Progress = this.progressRange * (tilesAcquiredResult + 1);
                        this.progressStep = tilesAcquiredResult + 1;

                        //reads all the tiles, puts in a message queue and subscribe on the avizo side to process recipe when a whole tile has been sent...
                        if (this.cancelTokenSource.IsCancellationRequested)
                        {
                            return null;
                        }

                        // Passed by reference through every setup call, so only the first tile job
                        // queued in this run is marked with a dirty pixel format.
                        bool isPixelFormatDirty = true;
                        // Subscription happens before any tile is queued. The returned action is
                        // invoked in the finally block, and it stays null if an exception occurs
                        // before this line.
                        unsubscribeWhenFinish = this.recipeProcessingService.SubscribeToRecipeProcessingProgress(layerResult.Guid, this.cancelTokenSource.Token, this);

                        // Walks tiles row by row, with the tile array indexed as [column, row].
                        // Only acquired tiles reach the setup method, and cancellation is checked
                        // before each one.
                        for (int row = 0; row < layer.Rows; ++row)
                        {
                            for (int col = 0; col < layer.Columns; ++col)
                            {
                                if (layer.Tiles[col, row].Acquired)
                                {
                                    if (this.cancelTokenSource.IsCancellationRequested)
                                    {
                                        return null;
                                    }

                                    currentSetupMethod(layerResult, layer, row, col, rootOutputDirectory, ref isPixelFormatDirty);
                                }
                            }
                        }

                        //wait until all tiles are sent to avizo and the result layer has been updated...
                        if (this.cancelTokenSource.IsCancellationRequested)
                        {
                            return null;
                        }

                        this.CurrentActivityDescription = "Running recipe processing on Amira-Avizo2D...";

                        // Keeps this job running until the service reports that processing of the
                        // result layer has ended; any exception it throws is handled by the catch
                        // below.
                        await this.recipeProcessingService.WaitRecipeProcessingEndingAsync(layerResult.Guid, this.cancelTokenSource.Token);

                    }
                    catch (Exception ex)
                    {
                        Log.Error("An error occurred while processing the job with the Avizo2D plugin.", ex);

                        //unlock the recipe layer to run the recipe again in the future...
                        this.recipeProcessingService.UnlockRecipeLayer(layerResult?.Guid ?? Guid.Empty);
                        errorMessage = ex.Message;
                    }
                    finally
                    {
                        //unsubscribe message(to allow exceptions to be tracked only during recipe processing) and progress events for this device engine instance
                        unsubscribeWhenFinish?.Invoke();
                    }
                }
                else
                {
                    errorMessage = "Recipe processing functionality is not available for current connection.";
                }
            }
            else
            {
                errorMessage = "Input layer is not a tile layer.";
            }

            return errorMessage;
        }


        public void UpdateMessage(string message)
        {
            this.CurrentActivityDescription = message;
        }

        /// <summary>
        /// The argument is ignored: each call counts as one finished tile and adds one share. With
        /// a share of 0.1 and a start at 0.5, five calls reach 1.0.
        /// </summary>
        public void UpdateProgress(double e)
        {
            this.Progress += this.progressRange;
            this.progressStep++;
        }

        /// <summary>
        /// Writes the job state directly, without touching jobState or raising OnStateChanged.
        /// </summary>
        protected override void UpdateJobState(JobState state)
        {
            this.CurrentRecipeProcessingJob.JobState = state;
        }

        /// <summary>
        /// A mode is picked only when the job requests it and the connection supports it. Single
        /// input wins when both modes qualify, and the method throws when neither does.
        /// </summary>
        private void DeterminateConnectionType(out SetupJobRecipeProcessingJob currentSetupMethod)
        {
            if (this.CurrentRecipeProcessingJob.FeatureOptions.HasFlag(Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput) &&
                this.avizo2DConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput))
            {
                currentSetupMethod = SetupSingleInputRecipeProcessingJob;
            }
            else if (this.CurrentRecipeProcessingJob.FeatureOptions.HasFlag(Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput) &&
                this.avizo2DConnectionService.Connection.HasFeatureOption(Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput))
            {
                currentSetupMethod = SetupMultipleInputsRecipeProcessingJob;
            }
            else
            {
                throw new InvalidOperationException("Cannot determinate connection type, this feature is not supported by Amira-Avizo2D and Maps.");
            }
        }

        /// <summary>
        /// Checks only the job's flags, single input first, and throws when neither flag is set.
        /// </summary>
        private int CountTilesAcquiredForLayer(ITileLayer tileLayer)
        {
            if (this.CurrentRecipeProcessingJob.FeatureOptions.HasFlag(Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput))
            {
                return tileLayer.CountAcquiredTiles();
            }
            else if (this.CurrentRecipeProcessingJob.FeatureOptions.HasFlag(Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput))
            {
                return tileLayer.CountVisibleAcquiredTiles();
            }
            throw new InvalidOperationException("Cannot count tiles acquired, this feature is not supported by Amira-Avizo2D and Maps.");

        }

        /// <summary>
        /// Gathers every channel file of one input tile and queues a single tile job listing them
        /// in the helper's order. A present channel adds a path, and a missing one lowers the
        /// expected count with a warning, so the two meet only after the last channel. For example,
        /// 3 channels with channel 1 missing expect 2 and queue the two other files. If the result
        /// already has the tile, neither happens and nothing is queued.
        /// </summary>
        private void SetupMultipleInputsRecipeProcessingJob(ITileLayer layerResult, ITileLayer inputLayer, int row, int col, string outputDirectoryPath, ref bool isPixelFormatDirty)
        {
            // Only one tile key is ever used per call, since each call handles a single row and
            // column.
            var multiInputCollection = new Dictionary<Tuple<int, int>, Dictionary<int, string>>();
            var initialInputChannelCount = inputLayer.ChannelDefinitions.Count;
            // Every multi-input tile job of a run shares this measure file in the output
            // directory.
            var bridgeMeasureFilePath = Path.Combine(outputDirectoryPath, "CombinedMeasure.csv");

            for (int channelIndex = 0; channelIndex < inputLayer.ChannelDefinitions.Count; ++channelIndex)
            {
                if (this.cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }

                string realFilePath = this.imageDataService.GetTileFilePath(inputLayer.Guid, row, col, channelIndex);
                // Checks the result's channel 0 at its display plane and last time frame, whatever
                // input channel is being looked at.
                bool alreadyProcessed = this.imageDataService.HasTileImage(layerResult.Guid, row, col, layerResult.DisplayPlaneIndex, 0, (int)layerResult.TimeFrames - 1);

                var tileInfo = Tuple.Create(row, col);
                if (!multiInputCollection.ContainsKey(tileInfo))
                {
                    multiInputCollection.Add(tileInfo, new Dictionary<int, string>());
                }
                var multiInputCollectionByTileInfo = multiInputCollection[tileInfo];

                if (File.Exists(realFilePath) && alreadyProcessed == false)
                {
                    //add image path to cache
                    RecipeProcessingHelper.AddImageToOrderedImagePaths(multiInputCollectionByTileInfo, inputLayer, inputLayer.ReferenceChannelIndex, channelIndex, realFilePath);
                }
                else
                {
                    if (alreadyProcessed == false)
                    {
                        this.OnWarning($"Image source for tile [row={row},col={col},channel={channelIndex}] does not exist.");
                        initialInputChannelCount--;
                    }
                }



                if (multiInputCollectionByTileInfo.Count == initialInputChannelCount)
                {
                    //all images are available to run recipe processing for this tile... stitch the images together and send to Avizo2D 
                    Log.Info($"Tile [row={row},col={col}] is going to be processed by the Amira-Avizo2D application...");

                    var job = new TileRecipeProcessingJob(multiInputCollectionByTileInfo.OrderBy(x => x.Key).Select(x => x.Value).ToList(), this.CurrentRecipeProcessingJob.RecipeFilePath,
                                this.CurrentRecipeProcessingJob.MeasureName, this.CurrentRecipeProcessingJob.VisualizeAOI, outputDirectoryPath, layerResult.Guid, isPixelFormatDirty, this.CurrentRecipeProcessingJob.PixelSize,
                                row, col, 0, 0, bridgeMeasureFilePath, this.avizo2DConnectionService.Connection.InstanceSettings.DefaultUnit, this.CurrentRecipeProcessingJob.FeatureOptions, this.cancelTokenSource.Token);
                    this.recipeProcessingService.QueueTileRecipeProcessingJob(job);

                    // Later tiles no longer carry the dirty flag, and removing the key leaves the
                    // collection empty.
                    isPixelFormatDirty = false;
                    multiInputCollection.Remove(tileInfo);
                }
            }
        }

        /// <summary>
        /// Queues one job per channel whose file exists and whose channel is not yet in the result
        /// at the last time frame. A missing file that is not yet processed only raises a warning,
        /// and channels already processed are skipped without one.
        /// </summary>
        private void SetupSingleInputRecipeProcessingJob(ITileLayer layerResult, ITileLayer inputLayer, int row, int col, string outputDirectoryPath, ref bool isPixelFormatDirty)
        {
            for (int i = 0; i < inputLayer.ChannelDefinitions.Count; ++i)
            {
                if (this.cancelTokenSource.IsCancellationRequested)
                {
                    return;
                }

                string realFilePath = this.imageDataService.GetTileFilePath(inputLayer.Guid, row, col, i);
                bool alreadyProcessed = this.imageDataService.HasTileImage(layerResult.Guid, row, col, layerResult.DisplayPlaneIndex, i, (int)layerResult.TimeFrames - 1);

                if (File.Exists(realFilePath) && alreadyProcessed == false)
                {
                    Log.Info($"Tile [row={row},col={col},channel={i}] is going to be processed by the Amira-Avizo2D application...");

                    var job = new TileRecipeProcessingJob(realFilePath, this.CurrentRecipeProcessingJob.RecipeFilePath,
                                this.CurrentRecipeProcessingJob.MeasureName, this.CurrentRecipeProcessingJob.VisualizeAOI, outputDirectoryPath, layerResult.Guid, isPixelFormatDirty, this.CurrentRecipeProcessingJob.PixelSize,
                                row, col, 0, i, this.avizo2DConnectionService.Connection.InstanceSettings.DefaultUnit, this.CurrentRecipeProcessingJob.FeatureOptions, this.cancelTokenSource.Token);
                    this.recipeProcessingService.QueueTileRecipeProcessingJob(job);

                    isPixelFormatDirty = false;
                }
                else
                {
                    if (alreadyProcessed == false)
                    {
                        this.OnWarning($"Image source for tile [row={row},col={col},channel={i}] does not exist.");
                    }
                }
            }
        }

        /// <summary>
        /// Shared signature of both setup methods; the ref parameter lets the dirty-pixel-format
        /// flag cleared for one tile carry over to the next.
        /// </summary>
        private delegate void SetupJobRecipeProcessingJob(ITileLayer layerResult, ITileLayer inputLayer, int row, int col, string outputDirectoryPath, ref bool isPixelFormatDirty);
    }
}
