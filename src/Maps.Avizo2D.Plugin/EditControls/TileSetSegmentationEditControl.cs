namespace Maps.Avizo2D.Plugin.EditControls
{
    using System;
    using Maps.Avizo2D.Plugin.Microscope;
    using Maps.Avizo2D.Plugin.Views;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Controls;

    /// <summary>
    /// Implementation of the tile layer main edit panel.
    /// </summary>
    /// <seealso cref="ITileLayerMainEditControl" />
    internal class TileSetSegmentationEditControl : ITileLayerMainEditControl
    {
        /// <summary>
        /// Gets the header icon.
        /// </summary>
        public string HeaderImageResourceString { get; } = "product.AvizoLite.img";

        /// <summary>
        /// Gets the control header.
        /// </summary>
        public string Header { get; } = "Segmentation";

        /// <summary>
        /// Gets the requested position in UI.
        /// </summary>
        public int RequestedPositionInUi { get; } = 100;

        /// <summary>
        /// Initializes a new instance of the <see cref="TileSetSegmentationEditControl" /> class.
        /// </summary>
        /// <param name="tileSetSegmentationControlView">The tile set segmentation control view.</param>
        /// <param name="pluginGuid">The plugin unique identifier.</param>
        public TileSetSegmentationEditControl(TileSetSegmentationControlView tileSetSegmentationControlView, Guid pluginGuid)
        {
            // The view is exposed only as a plain WPF Control.
            this.Control = tileSetSegmentationControlView;
            // This is the GUID given by the caller, not the GUID of the layer being edited.
            this.PluginGuid = pluginGuid;
        }

        /// <summary>
        /// Gets the Control implementing the interface.
        /// </summary>
        public System.Windows.Controls.Control Control { get; private set; }

        /// <summary>
        /// Gets the PluginGuid of the plug-in exporting the interface implementation.
        /// </summary>
        public Guid PluginGuid { get; private set; }

        /// <summary>
        /// Determines if this edit control can edit the given layer.
        /// </summary>
        /// <param name="layer">The layer to test for edit action by this plugin.</param>
        /// <returns><c>true</c> if this plugin can edit the given layer; otherwize <c>false</c>.</returns>
        public bool CanServe(ITileLayer layer)
        {
            // The layer is served only when its plugin GUID is in
            // MicroscopeDependencies.PluginIds. A null layer throws a NullReferenceException here.
            return MicroscopeDependencies.PluginIds.Contains(layer.PluginGuid);
        }
    }
}
