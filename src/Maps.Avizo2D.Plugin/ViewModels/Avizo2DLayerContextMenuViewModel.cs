/*
 * Backs the layer context menu entry that opens the recipe processing options for the layer
 * selected in the selection service. The command's enablement comes from CanProcessRecipe, which
 * reads the current layer and the connection service's state. Connection state changes are
 * marshalled onto the dispatcher, and the command property is re-announced so bindings can query
 * it again. Running the command compares the layer's pixel count with the instance's maximum
 * resolution, then either warns or opens the options dialog through the dispatcher.
 */
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using Maps.Common.TcpConnection;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;

namespace Maps.Avizo2D.Plugin.ViewModels
{
    public class Avizo2DLayerContextMenuViewModel : ViewModelBase
    {
        private readonly IDialogService dialogService;
        private readonly IRecipeProcessingService avizo2DRecipeProcessingService;
        private readonly ISelectionService selectionService;
        private readonly IAvizo2DConfiguration avizo2DConfiguration;
        private readonly IAvizo2DConnectionService avizo2DConnectionService;
        private readonly IDispatcherService dispatcherService;

        /// <summary>
        /// The four flags are combined into one mask and passed as a single argument to
        /// HasFeatureOption.
        /// </summary>
        private const Avizo2DFeatureOptions PostProcessingFeatureOptions =
            Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput | 
            Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput |
            Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput |
            Avizo2DFeatureOptions.RecipeProcessingImgLayer_MultiInput;

        /// <summary>
        /// Yields null when the connection lacks the post-processing options, so callers must use
        /// null-conditional access.
        /// </summary>
        protected IAvizo2DInstanceSettings RecipeProcessingSettings
        {
            get
            {
                if (!avizo2DConnectionService.Connection.HasFeatureOption(PostProcessingFeatureOptions))
                {
                    return null;
                }

                return avizo2DConnectionService.Connection.InstanceSettings;
            }
        }

        public ILayer CurrentLayer => selectionService.CurrentLayer;
        public IMapsCommand RecipeProcessingCommand { get; }

        /// <summary>
        /// Checks run in order: the tile layer must be fully acquired, the configuration valid, the
        /// service state not None, and the connection not Running; with no selected layer it
        /// returns false.
        /// </summary>
        public bool CanProcessRecipe()
        {
            // Only allow processing if a layer is selected and all tiles have been acquired
            // (if it is a tile layer), and if the connection is valid
            
            if (CurrentLayer != null)
            {
                if (CurrentLayer is ITileLayer tileLayer)
                {
                    if (!tileLayer.AllTilesAreAcquired)
                    {
                        return false;
                    }
                }

                if (!avizo2DConnectionService.Connection.IsConfigurationValid)
                {
                    return false;
                }

                if (avizo2DConnectionService.CurrentState == ServiceState.None)
                {
                    return false;
                }

                if (avizo2DConnectionService.Connection.State == ConnectionState.Running)
                {
                    return false;
                }

                return true;
            }

            return false;
        }
        
        public Avizo2DLayerContextMenuViewModel(IRecipeProcessingService recipeProcessingService, ISelectionService selectionService, IDialogService dialogService,
                                                IDispatcherService dispatcherService, IAvizo2DConnectionService avizo2DConnectionService, IAvizo2DConfiguration avizo2DConfiguration)
        {
            this.dialogService = dialogService;
            avizo2DRecipeProcessingService = recipeProcessingService;
            this.selectionService = selectionService;
            this.avizo2DConfiguration = avizo2DConfiguration;
            this.dispatcherService = dispatcherService;
            this.avizo2DConnectionService = avizo2DConnectionService;
            // The handler is detached again in OnDispose.
            this.avizo2DConnectionService.Connection.StateChanged += Connection_StateChanged;

            // CanProcessRecipe is handed over as the command's enablement predicate.
            RecipeProcessingCommand = new MapsCommand(_ => { RunRecipeProcessing(); }, CanProcessRecipe, nameof(RecipeProcessingCommand), false);
        }

        /// <summary>
        /// Without this unsubscription, the connection's event keeps referencing this view model
        /// and keeps calling the handler after disposal.
        /// </summary>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                avizo2DConnectionService.Connection.StateChanged -= Connection_StateChanged;
            }

            base.OnDispose(disposing);
        }

        private void RunRecipeProcessing()
        {
            // These stay 0 for layers that are neither tile nor image layers, giving a size of 0.
            int tilePixelWidth = 0;
            int tilePixelHeight = 0;
            
            if (CurrentLayer is ITileLayer tileLayer)
            {
                // compositeImages only supports a single tile
                // tileLayer doesn't have a maximum resolution in the ipc settings returned from Avizo
                tilePixelWidth = tileLayer.TilePixelWidth;
                tilePixelHeight = tileLayer.TilePixelHeight;
            }
            else if (CurrentLayer is IImageLayer imageLayer)
            {
                tilePixelWidth = imageLayer.WidthInPixels;
                tilePixelHeight = imageLayer.HeightInPixels;
            }

            // Casting to double before multiplying avoids int overflow: 50000 × 50000 = 2.5e9,
            // which exceeds int.MaxValue (2,147,483,647).
            var layerSize = tilePixelWidth * (double) tilePixelHeight;
            
            // When RecipeProcessingSettings is null, the lifted comparison is false and no limit
            // applies; otherwise, for example, 4096 × 4096 = 16,777,216 against a MaxResolution of
            // 10,000,000 shows the warning.
            if (layerSize > RecipeProcessingSettings?.MaxResolution)
            {
                dialogService.ShowMessage("Image too large", "The image is too large to be processed by Amira-Avizo2D. ", 
                                          ButtonPreset.OK, DialogIcon.Warning);
                return;
            }
            
            // Required for WPFDesigner not to crash
            dispatcherService.BeginInvoke(()=>
            {
                // A new options view model is built for each run, inside the dispatcher callback.
                var recipeProcessingOptionsVM = new Avizo2DRecipeProcessingOptionsViewModel(avizo2DRecipeProcessingService, selectionService, avizo2DConnectionService, avizo2DConfiguration);
                recipeProcessingOptionsVM.ShowDialog();
            });
        }

        private void Connection_StateChanged(object sender, ConnectionState connectionState)
        {
            // Make sure access is on the main thread for the command updater 
            dispatcherService.BeginInvoke(() =>
            {
                OnPropertyChanged(nameof(RecipeProcessingCommand));
            });
        }
    }
}
