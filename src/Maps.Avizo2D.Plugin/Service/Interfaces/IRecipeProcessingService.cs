/*
 * Drives recipe processing for layers. It queues image, tileset and single-tile jobs, and it
 * creates result and measure layers asynchronously with progress trackers and cancellation.
 * Callers can also wait for or follow the processing of a result layer by its Guid.
 * JobStateChanged reports job state changes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Fei.Types;
using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DataImportService;

namespace Maps.Avizo2D.Plugin.Service.Interfaces
{
    public interface IRecipeProcessingService
    {
        Task<ILayer> CreateRecipeResultLayerAsync(Guid inputLayerGuid, string recipeFilePath, string outputImagePath, IProgressTracker tracker, CancellationToken token);
        Task QueueImageRecipeProcessingJobAsync(IImageLayer layer, string recipeFilePath, string measureName, bool visualizeAOI);
        Task QueueTilesetRecipeProcessingJobAsync(ITileLayer layer, string recipeFilePath, string measureName, bool visualizeAOI);
        void QueueTileRecipeProcessingJob(TileRecipeProcessingJob job);
        Task<Tuple<bool, string>> CreateMeasureLayersAsync(Guid recipeLayerGuid, IImageRecipeProcessingJob recipeJob, IProgressTracker tracker, LinearUnit defaultUnit, CancellationToken cancellationToken);
        /// <summary>
        /// Returns the tile layer and gives the output directory through the out parameter.
        /// </summary>
        ITileLayer GetOrCreateTileLayerResult(ITileLayer tileLayer, string recipeFilePath, Guid resultLayerGuid, out string outputDirectoryPath);
        void UnlockRecipeLayer(Guid layerGuid);
        Task WaitRecipeProcessingEndingAsync(Guid layerResultGuid, CancellationToken token);
        Action SubscribeToRecipeProcessingProgress(Guid layerResultGuid, CancellationToken token, IProgressTracker tracker);
        /// <summary>
        /// Takes the maximum resolution as a double, while the connection service reports it as
        /// int?.
        /// </summary>
        bool VerifyLayerResolution(ILayer layer, double maxResolution);
        bool VerifyRecipeProcessingJobsRunning();
        event EventHandler JobStateChanged;
    }
}
