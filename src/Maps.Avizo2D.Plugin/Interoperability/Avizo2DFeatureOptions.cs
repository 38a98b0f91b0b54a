/*
 * Bit flags for recipe-processing features in three groups (acquisition, post-acquisition, image
 * layer), each with single-input, multi-input and combined-CSV variants on bits 0 to 8. For
 * example, 1 | 4 = 5 means acquisition single input plus acquisition combined CSV.
 */
using System;

namespace Maps.Avizo2D.Plugin.Interoperability
{
    [Flags]
    public enum Avizo2DFeatureOptions
    {
        None = 0,
        RecipeProcessingAcquisition_SingleInput = 1,
        RecipeProcessingAcquisition_MultiInput = 1 << 1,
        RecipeProcessingAcquisition_CombinedCSV = 1 << 2,
        RecipeProcessingPostAcq_SingleInput = 1 << 3,
        RecipeProcessingPostAcq_MultiInput = 1 << 4,
        RecipeProcessingPostAcq_CombinedCSV = 1 << 5,

        RecipeProcessingImgLayer_SingleInput = 1 << 6,
        RecipeProcessingImgLayer_MultiInput = 1 << 7,
        RecipeProcessingImgLayer_CombinedCSV = 1 << 8,
    }
}
