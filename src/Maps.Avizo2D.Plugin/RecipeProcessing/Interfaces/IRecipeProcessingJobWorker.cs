/*
 * Queue worker for tile recipe jobs. It reports errors, warnings, recipe results and per-tile
 * completion through separate events, and it is disposable.
 */
using System;
using Fei.Applications.Common;
using Maps.Avizo2D.Plugin.RecipeProcessing.Events;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces
{
    public interface IRecipeProcessingJobWorker : IQueuedJobWorker<TileRecipeProcessingJob>, IDisposable
    {
        event EventHandler<RecipeProcessingJobErrorEventArgs> Error;
        event EventHandler<RecipeProcessingJobWarningEventArgs> Warning;
        event EventHandler<ImageRecipeResultEventArgs<TileRecipeProcessingJob>> RecipeResultReceived;
        event EventHandler<TileRecipeProcessedEventArgs> TileRecipeProcessed;
        /// <summary>
        /// When the argument is omitted, null is passed.
        /// </summary>
        void DequeueJobs(Guid? recipeLayerGuid = null);
    }
}
