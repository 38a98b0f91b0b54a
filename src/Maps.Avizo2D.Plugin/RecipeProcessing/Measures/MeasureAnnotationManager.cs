/*
 * Annotation manager that accepts a layer only when the layer's plugin GUID equals the shared
 * plugin GUID. It uses the same test to decide whether it can serve a layer and whether to accept
 * a new one.
 */
using System;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Plugins.Interfaces;

namespace Maps.Avizo2D.Plugin.RecipeProcessing.Measures
{
    public class MeasureAnnotationManager : IAnnotationManager
    {
        #region Implementation of IPluginDescriptor

        public Guid PluginGuid => PluginGuidHolder.Guid;
        public string DisplayName => "Measure Annotation Manager";

        #endregion

        public string AnnotationDefaultName => "Amira-Avizo2D Area";

        public bool CanServe(IAnnotationLayer layer)
        {
            return layer.PluginGuid == PluginGuid;
        }

        /// <summary>
        /// Layers from any other plugin are refused with false, so only this plugin's layers get
        /// created here.
        /// </summary>
        public bool OnCreateNewAnnotationLayer(IAnnotationLayer layer)
        {
            if (layer.PluginGuid != PluginGuid)
            {
                return false;
            }

            return true;
        }
    }
}
