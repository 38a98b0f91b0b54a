/*
 * Registers the "Recipe Processing" edit panel for tile layers, wrapping the given view together
 * with the plugin GUID and header image. The panel is offered for a layer only when the connection
 * service is in some state other than None and the layer comes from one of the plugin IDs in
 * MicroscopeDependencies.
 */
using System;
using System.Linq;
using Maps.Avizo2D.Plugin.Microscope;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Views;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Controls;

namespace Maps.Avizo2D.Plugin.EditControls
{
    internal class TileSetRecipeProcessEditControl : ITileLayerMainEditControl
    {
        private readonly IAvizo2DConnectionService a2DConnectionService;

        public TileSetRecipeProcessEditControl(TileSetRecipeProcessControlView tileSetRecipeProcessControlView,
                                               Guid pluginGuid,
                                               IAvizo2DConnectionService a2DConnectionService)
        {
            Control = tileSetRecipeProcessControlView;
            PluginGuid = pluginGuid;
            this.a2DConnectionService = a2DConnectionService;
        }

        public string Header { get; } = "Recipe Processing";

        public int RequestedPositionInUi { get; } = 100;

        public Guid PluginGuid { get; }

        public string HeaderImageResourceString => "product.avizo2d.analyzer.24x.img";

        public System.Windows.Controls.Control Control { get; }

        public bool CanServe(ITileLayer layer)
        {
            // Both conditions must hold: with service state None the panel is hidden for every
            // layer, and a layer from any plugin not listed in MicroscopeDependencies.PluginIds is
            // never served.
            return ((a2DConnectionService.CurrentState != Interoperability.Connection.ServiceState.None) &&
                    MicroscopeDependencies.PluginIds.Contains(layer.PluginGuid));
        }
    }
}
