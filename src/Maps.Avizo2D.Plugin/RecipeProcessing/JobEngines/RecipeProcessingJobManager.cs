/*
 * Job manager that accepts jobs of its type parameter and prepares each one by handing it the
 * Avizo2D connection service.
 */
namespace Maps.Avizo2D.Plugin.RecipeProcessing.JobEngines
{
    using System;
    using Maps.Plugins.Services;
    using Maps.Plugins.Services.JobEngine;
    using Maps.Common.PerseusBase;
    using Maps.Plugins.Interfaces.Services;
    using Maps.Common.Services;
    using Maps.Avizo2D.Plugin.Service.Interfaces;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
    using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;

    public class RecipeProcessingJobManager<T> : JobManagerBase<T> where T : class, ILayerRecipeProcessingJob
    {
        /// <summary>
        /// Kept only to pass to every job that InitializeJob accepts.
        /// </summary>
        private readonly IAvizo2DConnectionService avizo2DConnectionService;

        public RecipeProcessingJobManager(Guid pluginGuid, IConfigurationProvider configurationProvider, IAvizo2DConnectionService avizo2DConnectionService) : base(pluginGuid, configurationProvider)
        {
            this.avizo2DConnectionService = avizo2DConnectionService;
        }

        public override bool CanServe(IJob job)
        {
            return job is T;
        }

        /// <summary>
        /// Because the parameter is already typed T, CanServe fails only for null, and in that case
        /// null is returned. Otherwise the same job instance comes back, now initialized.
        /// </summary>
        public override T InitializeJob(T job)
        {
            if (this.CanServe(job))
            {
                job.Initialize(avizo2DConnectionService);
                return job;
            }

            return null;
        }

    }

   
}
