/*
 * Runs one recipe processing job for a whole image layer over the Avizo2D connection, in a fixed
 * sequence. It writes the layer out as TIFF files, runs the recipe remotely, imports the result as
 * a new image layer and, if asked, builds area-of-interest measure layers. Each finished step adds
 * one equal share to Progress. The engine is also the progress tracker that the import and measure
 * services report into, and it scales their reports into the current share. Cancellation is
 * checked between steps and returns null, failures go through OnError, and State and Progress are
 * mirrored onto the current job.
 */
namespace Maps.Avizo2D.Plugin.RecipeProcessing.JobEngines
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    using Maps.Common.PerseusBase;
    using Maps.Common.Services;
    using Maps.Avizo.Common.Helpers;
    using Maps.Avizo2D.Plugin.Properties;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
    using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
    using Maps.Plugins.Interfaces.Services.DialogService;
    using Maps.Avizo2D.Plugin.Interoperability;
    using Maps.Avizo2D.Plugin.Service.Interfaces;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Events;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
    using System.ServiceModel;
    using System.Threading.Tasks;
    using Maps.Plugins.Interfaces;
    using System.Drawing.Imaging;
    using System.IO;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Helpers;
    using System.Windows.Media.Imaging;



    public class ImageRecipeProcessingJobEngine : BaseRecipeProcessingJobEngine<ImageRecipeProcessingJob>, Plugins.Interfaces.Services.DataImportService.IProgressTracker
    {
        private JobState jobState;
        private double progress;
        /// <summary>
        /// Number of equal progress shares when the AOI measure step runs: file setup, remote run,
        /// result import and measure layers.
        /// </summary>
        private const double nbStepsWithAOI = 4d;
        /// <summary>
        /// Number of shares without the measure step; only three increments of progressStep exist
        /// in the method.
        /// </summary>
        private const double defaultNbSteps = 3d;

        /// <summary>
        /// These services are resolved through MapsServices on every access rather than held in
        /// fields.
        /// </summary>
        private ILayersManagerService layersManagerService => MapsServices.GetService<ILayersManagerService>();
        private IImageDataService imageDataService => MapsServices.GetService<IImageDataService>();
        private IDialogService dialogService => MapsServices.GetService<IDialogService>();

        protected override string ErrorMessage => "Could not perform tile recipe processing for '" + this.CurrentRecipeProcessingJob.ImageFilePath + "'.";
        public override Guid EngineGuid => engineGuid;

        /// <summary>
        /// The setter reacts only to a real change. It copies the value onto the current job and
        /// then raises OnStateChanged, so setting the same state twice gives one notification. A
        /// current job must exist before it is set.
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
        /// Same pattern as State: an unchanged value is ignored, and otherwise the job's Progress
        /// is updated before OnProgressChanged fires.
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

        /// <summary>
        /// Occurs when recipe processing finishes and context information for the recipe result layer was created on Maps application. 
        /// </summary>
        public event EventHandler<ImageRecipeResultEventArgs<ImageRecipeProcessingJob>> RecipeResultReceived;

        public ImageRecipeProcessingJobEngine(IAvizo2DConnectionService avizo2DConnectionService, IRecipeProcessingService recipeProcessingService) : base(avizo2DConnectionService, recipeProcessingService)
        {
        }

        /// <summary>
        /// Errors are delivered through OnError instead of being thrown. The return is null
        /// whenever cancellation is seen between steps. Otherwise it is the status message from the
        /// remote run, which is blank on success and stays empty when the connection lacks the
        /// feature.
        /// </summary>
        protected override async Task<string> PerformRecipeProcessingAsync()
        {
            this.progressStep = 0;
            // Example: with VisualizeAOI false each share is 1/3, so progress reaches about 0.33
            // after the files are written, 0.67 after the remote run and 1.0 once the result layer
            // exists. With it true the shares are 0.25, and the last quarter comes only from
            // measure layer reports.
            this.progressRange = this.CurrentRecipeProcessingJob.VisualizeAOI ? 1 / nbStepsWithAOI : 1 / defaultNbSteps;

            var statusMessage = string.Empty;
            // The connection must report the job's feature options; if it does not, nothing is
            // written and a generic error is raised at the end.
            if (this.avizo2DConnectionService.Connection.HasFeatureOption(this.CurrentRecipeProcessingJob.FeatureOptions))
            {
                this.CurrentActivityDescription = "Generating stitched image for Amira-Avizo2D...";
                var realLayer = this.layersManagerService.FindLayer(this.CurrentRecipeProcessingJob.LayerGuid) as IImageLayer;
                try
                {
                    // Single input writes the whole layer to the job's image path as one TIFF;
                    // multi input writes one TIFF per channel in the same directory.
                    if (this.CurrentRecipeProcessingJob.FeatureOptions.HasFlag(Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput))
                    {
                        ImageLayerHelper.SettingUpFilesForAvizo(this.imageDataService, realLayer, new TiffBitmapEncoder(), this.CurrentRecipeProcessingJob.ImageFilePath);

                    }
                    else if (this.CurrentRecipeProcessingJob.FeatureOptions.HasFlag(Avizo2DFeatureOptions.RecipeProcessingImgLayer_MultiInput))
                    {
                        // Channel paths are keyed by the order the helper assigns, so the list
                        // sent to the remote side follows that order rather than the loop order.
                        var orderedImagePaths = new Dictionary<int, string>();
                        // Clearing first keeps paths from an earlier run of the same job out of
                        // the list.
                        this.CurrentRecipeProcessingJob.ImageFilePathList.Clear();
                        var outputImagePath = Path.GetDirectoryName(this.CurrentRecipeProcessingJob.ImageFilePath);
                        var fileName = Path.GetFileNameWithoutExtension(this.CurrentRecipeProcessingJob.ImageFilePath);
                        for (var i = 0; i < realLayer.ChannelDefinitions.Count; i++)
                        {
                            string postfixFilename;

                            // The reference channel keeps the base file name, and every other
                            // channel gets its display name appended. For example, image path
                            // out/scan.tif with a non-reference channel named DAPI gives
                            // out/scan-DAPI.tif, while the reference channel writes out/scan.tif.
                            if (i != realLayer.ReferenceChannelIndex)
                            {
                                var channelName = realLayer.ChannelDefinitions[i].DisplayName;
                                postfixFilename = $"{fileName}-{channelName}.tif";
                            }
                            else
                            {
                                postfixFilename = $"{fileName}.tif";
                            }
                            var fullFilePath = Path.Combine(outputImagePath, postfixFilename);
                            //add image path to cache
                            RecipeProcessingHelper.AddImageToOrderedImagePaths(orderedImagePaths, realLayer, realLayer.ReferenceChannelIndex, i, fullFilePath);
                            ImageLayerHelper.SettingUpFilesForAvizo(this.imageDataService, realLayer, new TiffBitmapEncoder(), fullFilePath, channelIndex: i);
                        }

                        //add image path to data structure for Network transfer
                        orderedImagePaths.OrderBy(x => x.Key).Select(x => x.Value).ToList().ForEach(this.CurrentRecipeProcessingJob.ImageFilePathList.Add);
                    }
                    else
                    {
                        // ShowInvalidOperationErrorMessage cancels the token, so the check after
                        // this block stops the job before anything runs remotely.
                        this.ShowInvalidOperationErrorMessage("Cannot generate images, this feature is not supported by Amira-Avizo2D and Maps.", "initializing recipe processing for Amira-Avizo2D");
                    }
                }
                catch (InvalidOperationException ex)
                {
                    // An image that cannot be written surfaces here as InvalidOperationException.
                    // Reporting it also cancels, so the job ends at the next cancellation check.
                    this.ShowInvalidOperationErrorMessage(
                        $"{realLayer.DisplayName} cannot be sent to Amira-Avizo2D, image is too large." +
                        $"{Environment.NewLine}Image size must not exceed bitmap size : 67108863 pixels."
                        , "setting up files for Amira-Avizo2D", ex);
                }
                // First share is counted even when setup failed; in that case the cancellation
                // check right after returns null.
                this.Progress += this.progressRange;
                this.progressStep++;

                //Check if job has been cancelled
                if (this.cancelTokenSource.IsCancellationRequested)
                {
                    return null;
                }

                this.CurrentActivityDescription = "Running recipe processing on Amira-Avizo2D...";
                RecipeProcessingStatusType recipeProcessingStatus;
                // A false result means the call itself failed and is reported as a
                // CommunicationException. A true result with a non-blank status means the recipe
                // ran but reported a problem, which becomes an InvalidRecipeResultException.
                if (RecipeProcessingHelper.TryRunRecipeProcessing(this.CurrentRecipeProcessingJob, this.cancelTokenSource.Token, out statusMessage, out recipeProcessingStatus))
                {
                    //Check if job has been cancelled
                    if (this.cancelTokenSource.IsCancellationRequested)
                    {
                        return null;
                    }

                    if (string.IsNullOrWhiteSpace(statusMessage) == true)
                    {
                        this.Progress += this.progressRange;
                        this.progressStep++;

                        this.CurrentActivityDescription = "Creating recipe result layer...";
                        var fullResultImagePath = RecipeProcessingHelper.GetImageResultPath(this.CurrentRecipeProcessingJob.OutputDirectory, this.CurrentRecipeProcessingJob.ImageFilePath);
                        // The engine passes itself as tracker, so progress reported during the
                        // import is scaled by UpdateProgress into the third share.
                        var layer = await this.recipeProcessingService.CreateRecipeResultLayerAsync(this.CurrentRecipeProcessingJob.LayerGuid, this.CurrentRecipeProcessingJob.RecipeFilePath, fullResultImagePath, tracker: this, this.cancelTokenSource.Token);

                        //Check if job has been cancelled
                        if (this.cancelTokenSource.IsCancellationRequested)
                        {
                            return null;
                        }

                        // A result that is not an image layer, including a null result, is
                        // reported as an import failure, and no result event is raised.
                        var resultImageLayer = layer as IImageLayer;
                        if (resultImageLayer != null)
                        {
                            this.Progress += this.progressRange;
                            this.progressStep++;

                            //check if the aoi was created successfully when running RecipeProcessing...
                            //this will save resources since only successful jobs will create these measure layers
                            if (this.CurrentRecipeProcessingJob.VisualizeAOI && Avizo2DConstants.AOIMeasures.Any(s => s.Equals(this.CurrentRecipeProcessingJob.MeasureName, StringComparison.InvariantCultureIgnoreCase)))
                            {
                                var measureLayerResult = await this.recipeProcessingService.CreateMeasureLayersAsync(resultImageLayer.Guid, this.CurrentRecipeProcessingJob, this, this.avizo2DConnectionService.Connection.InstanceSettings.DefaultUnit, this.cancelTokenSource.Token);
                                // A failed measure step only raises a warning, and only when it
                                // carries a message; the result event below is still raised.
                                if (measureLayerResult.Item1 == false && string.IsNullOrWhiteSpace(measureLayerResult.Item2) == false)
                                {
                                    this.OnWarning(measureLayerResult.Item2);
                                }
                            }

                            // Subscribers receive the job together with the path of the result
                            // image that was imported.
                            this.RecipeResultReceived?.Invoke(this, new ImageRecipeResultEventArgs<ImageRecipeProcessingJob>(this.CurrentRecipeProcessingJob, fullResultImagePath));
                            this.CurrentActivityDescription = $"Recipe result layer named {resultImageLayer.DisplayName} created successfully.";
                        }
                        else
                        {
                            this.OnError(this.CurrentRecipeProcessingJob, new Exception($"Could not import result image from recipe processing into Maps"));
                        }
                    }
                    else
                    {
                        this.OnError(this.CurrentRecipeProcessingJob, new InvalidRecipeResultException(statusMessage));
                    }
                }
                else
                {
                    this.OnError(this.CurrentRecipeProcessingJob, new CommunicationException(statusMessage));
                }
            }
            else
            {
                this.OnError(this.CurrentRecipeProcessingJob, new Exception("Recipe processing functionality is not available for current connection."));
            }
            return statusMessage;
        }

        /// <summary>
        /// IProgressTracker callback that lets the services called above replace the activity text
        /// shown for this job.
        /// </summary>
        public void UpdateMessage(string message)
        {
            this.CurrentActivityDescription = message;
        }

        /// <summary>
        /// Maps a 0–100 percentage from a service into the current share. With a share of 1/3 and
        /// step 2, a report of 50 gives 2/3 + 0.5/3 ≈ 0.833.
        /// </summary>
        public void UpdateProgress(double currentProgress)
        {
            this.Progress = (this.progressStep * this.progressRange) + ((currentProgress / 100) * this.progressRange);
        }

        /// <summary>
        /// Unlike the State setter, this writes the job state directly, without touching jobState
        /// or raising OnStateChanged.
        /// </summary>
        protected override void UpdateJobState(JobState state)
        {
            this.CurrentRecipeProcessingJob.JobState = state;
        }

        /// <summary>
        /// Reports a failure to OnError, the log and a message box. It cancels last, so
        /// PerformRecipeProcessingAsync returns null at its next check instead of continuing.
        /// </summary>
        private void ShowInvalidOperationErrorMessage(string errorMessage, string stepDescription, Exception e = null)
        {
            var exception = new InvalidOperationException(errorMessage, e);
            this.OnError(this.CurrentRecipeProcessingJob, exception);
            Log.Error($"Error thrown when {stepDescription}: {exception.Message}.");
            this.dialogService.ShowMessage("Recipe processing with Amira-Avizo2D", exception.Message, MessageDialog.ButtonPreset.OK, MessageDialog.DialogIcon.Error);
            this.cancelTokenSource.Cancel();
        }

        /// <summary>
        /// Fixed identity of this engine, returned by EngineGuid.
        /// </summary>
        private static readonly Guid engineGuid = new Guid("{2F700847-DE35-426B-A310-8303665E312E}");
    }
}
