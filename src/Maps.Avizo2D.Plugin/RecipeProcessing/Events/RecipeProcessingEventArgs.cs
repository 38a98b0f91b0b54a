/*
 * Defines the event payloads for recipe processing. The error and warning arguments extend the
 * shared job error and warning types with the tile job that raised them and a status type. The
 * processed and result arguments carry the submitted job, and for image jobs they also carry the
 * path of the result image. The image engine raises ImageRecipeResultEventArgs only after its
 * result layer exists, passing the path it built from the job's output directory and image file
 * path.
 */
namespace Maps.Avizo2D.Plugin.RecipeProcessing.Events
{
    using System;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
    using Maps.Common.PerseusBase;

    public class RecipeProcessingJobErrorEventArgs : JobErrorEventArgs
    {
        public TileRecipeProcessingJob InitialJob { get; private set; }
        public RecipeProcessingStatusType Type { get; private set; }

        public RecipeProcessingJobErrorEventArgs(TileRecipeProcessingJob job, RecipeProcessingStatusType type, Exception exception) : base(exception)
        {
            this.InitialJob = job;
            this.Type = type;
        }
    }

    public class RecipeProcessingJobWarningEventArgs : WarningEventArgs
    {
        public TileRecipeProcessingJob InitialJob { get; private set; }
        public RecipeProcessingStatusType Type { get; private set; }

        public RecipeProcessingJobWarningEventArgs(TileRecipeProcessingJob job, RecipeProcessingStatusType type, string warning) : base(warning, true)
        {
            this.InitialJob = job;
            this.Type = type;
        }
    }

    public class TileRecipeProcessedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the initial job submitted for recipe processing.
        /// </summary>
        public TileRecipeProcessingJob InitialJob { get; }

        public TileRecipeProcessedEventArgs(TileRecipeProcessingJob initJob)
        {
            this.InitialJob = initJob;
        }
    }


    /// <summary>
    /// The constraint lets one payload type serve any reference-type job that implements
    /// IImageRecipeProcessingJob; the image engine closes it over ImageRecipeProcessingJob.
    /// </summary>
    public class ImageRecipeResultEventArgs<T> : EventArgs where T : class, IImageRecipeProcessingJob
    {
        /// <summary>
        /// Gets the initial job submitted for recipe processing.
        /// </summary>
        public T InitialJob { get; }

        /// <summary>
        /// Full path of the result image file, as computed by the engine before it imports that
        /// file as a layer.
        /// </summary>
        public string ResultPath { get; }

        public ImageRecipeResultEventArgs(T initJob, string resultPath)
        {
            this.InitialJob = initJob;
            this.ResultPath = resultPath;
        }
    }
}
