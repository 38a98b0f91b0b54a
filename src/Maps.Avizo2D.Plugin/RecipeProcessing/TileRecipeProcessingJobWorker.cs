using System;
using System.Collections.Generic;
using System.Threading;
using Fei.Applications.Common;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Extensions;
using Maps.Avizo2D.Plugin.Properties;
using Maps.Avizo2D.Plugin.RecipeProcessing.Events;
using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Avizo2D.Plugin.RecipeProcessing
{
    public class TileRecipeProcessingJobWorker : QueuedJobWorker<TileRecipeProcessingJob>,
        IRecipeProcessingJobWorker
    {
        #region Services

        private readonly IAvizo2DConnectionService avizo2DConnectionService;
        private readonly IImageDataService imageDataService;

        #endregion

        /// <summary>
        /// Set on every DoWork call so DequeueJobs can recognise the worker's own thread.
        /// </summary>
        private Thread workerThread;

        public event EventHandler<RecipeProcessingJobErrorEventArgs> Error;
        public event EventHandler<RecipeProcessingJobWarningEventArgs> Warning;
        public event EventHandler<ImageRecipeResultEventArgs<TileRecipeProcessingJob>>
            RecipeResultReceived;

        public event EventHandler<TileRecipeProcessedEventArgs> TileRecipeProcessed;


        public TileRecipeProcessingJobWorker(IAvizo2DConnectionService avizo2DConnectionService)
        {
            this.avizo2DConnectionService = avizo2DConnectionService;
            this.imageDataService = MapsServices.GetService<IImageDataService>();
        }

        /// <summary>
        /// A null recipeLayerGuid removes every queued job; otherwise only that layer's jobs are
        /// removed. Matches are collected first and then dequeued together.
        /// </summary>
        public void DequeueJobs(Guid? recipeLayerGuid = null)
        {
            IList<TileRecipeProcessingJob> listJobs = new List<TileRecipeProcessingJob>();
            EnumerateJobs(x =>
            {
                if (!recipeLayerGuid.HasValue || x.LayerGuid == recipeLayerGuid.Value)
                {
                    listJobs.Add(x);
                }
            });

            DequeueJobs(listJobs);
            foreach (var x in listJobs)
            {
                // The worker's own thread (an error raised while it runs a job) cannot wait for that job.
                if (x.Running && Thread.CurrentThread != workerThread)
                {
                    x.Finished.WaitOne();
                }
            }
        }



        protected override bool DoWork(TileRecipeProcessingJob job)
        {
            var success = false;
            workerThread = Thread.CurrentThread;

            // Always paired with TileFinished in the finally block, whatever the outcome.
            imageDataService.TileStarted(job.LayerGuid, job.Row, job.Column);

            try
            {
                if (avizo2DConnectionService.Connection.HasFeatureOption(job.FeatureOptions))
                {
                    if (RecipeProcessingHelper.TryRunRecipeProcessing(job, job.CancelToken, out var message, out var statusType))
                    {
                        // An empty message means a result image was verified. A non-empty one
                        // comes from a successful run whose output was missing.
                        if (string.IsNullOrWhiteSpace(message))
                        {
                            var resultPath = RecipeProcessingHelper.GetImageResultPath(job.OutputDirectory, job.ImageFilePath);
                            OnTileResultReceived(job, resultPath);
                            imageDataService.TileAcquired(resultPath, job.LayerGuid, job.Row, job.Column, job.Plane,
                                job.Channel, 0, null, false, null);
                        }

                        else
                        {
                            OnWarning(job, statusType, message);
                        }
                    }
                    else if (!job.CancelToken.IsCancellationRequested)
                    {
                        OnError(job, statusType, new System.ServiceModel.CommunicationException(message));
                    }
                }
                else
                {
                    OnError(job, RecipeProcessingStatusType.UnavailableFeature, new Exception("Recipe processing functionality is not available for current connection."));
                }

                // Still true when an error was reported through OnError above. Only an exception
                // leaves it false and suppresses TileRecipeProcessed.
                success = true;

            }
            catch (Exception e)
            {
                OnError(job, RecipeProcessingStatusType.UnknownError, e);
            }
            finally
            {
                imageDataService.TileFinished(job.LayerGuid, job.Row, job.Column);
                if (success)
                {
                    OnTileResultProcessed(job);
                }
            }

            return success;
        }

        private void OnError(TileRecipeProcessingJob job, RecipeProcessingStatusType type, Exception ex)
        {
            // Subscribers get an outer exception naming the image, with the original as its inner
            // exception.
            var message = $"Could not perform tile recipe processing for '{job.ImageFilePath}'.";
            Error?.Invoke(this, new RecipeProcessingJobErrorEventArgs(job, type, new Exception(message, ex)));
            Log.Error(message, ex);
        }

        private void OnTileResultProcessed(TileRecipeProcessingJob job)
        {
            TileRecipeProcessed?.Invoke(this, new TileRecipeProcessedEventArgs(job));
        }

        private void OnTileResultReceived(TileRecipeProcessingJob job,
            string tileResultPath)
        {
            RecipeResultReceived?.Invoke(this,
                new ImageRecipeResultEventArgs<TileRecipeProcessingJob>(job, tileResultPath));
        }

        private void OnWarning(TileRecipeProcessingJob job, RecipeProcessingStatusType type, string warningMessage)
        {
            Warning?.Invoke(this, new RecipeProcessingJobWarningEventArgs(job, type, warningMessage));
            Log.Warning(warningMessage);
        }
    }
}
