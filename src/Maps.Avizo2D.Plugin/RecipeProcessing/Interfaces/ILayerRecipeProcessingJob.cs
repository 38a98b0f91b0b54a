/*
 * A recipe job tied to a layer by Guid. It is persistable and is given a connection service
 * through Initialize.
 */
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Common.PerseusBase;
using System;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces
{
    public interface ILayerRecipeProcessingJob : IRecipeProcessingJob, IPersistableJob
    {
        Guid LayerGuid { get; }
        void Initialize(IAvizo2DConnectionService a2dConnectionService);
    }
}
