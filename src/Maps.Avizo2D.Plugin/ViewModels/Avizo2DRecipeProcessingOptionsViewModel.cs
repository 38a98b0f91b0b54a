using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using Maps.Avizo.Common;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Service.Helpers;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Common.Services;
using Maps.Common.TcpConnection;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

namespace Maps.Avizo2D.Plugin.ViewModels
{
    public sealed class Avizo2DRecipeProcessingOptionsViewModel : DialogViewModel
    {
        private readonly IRecipeProcessingService recipeProcessingService;
        private readonly ISelectionService selectionService;
        private readonly IAvizo2DConfiguration avizo2DConfiguration;
        private readonly IAvizo2DConnectionService avizo2DConnectionService;

        private string selectedMeasure = Avizo2DConstants.NoneMeasureGroup;
        private string recipeFilePath;
        private string measureListComboBoxTooltip;
        private string reloadMeasureListButtonTooltip;
        private bool isRecipeProcessingRunning;
        private bool recipeFileExists;
        private bool visualizeAOI;
        /// <summary>
        /// Resolved from the service locator on every access rather than cached.
        /// </summary>
        private IDialogService dialogService => MapsServices.GetService<IDialogService>();

        /// <summary>
        ///  Gets the list of Avizo2D specific background processings
        /// </summary>
        public ICollection<string> MeasureList => avizo2DConnectionService.Connection.InstanceSettings.MeasuresList;

        /// <summary>
        /// Determines if the list of available measures for an Avizo2D connection is currently being loaded or not
        /// </summary>
        public bool IsLoadingMeasures => Avizo2DConnectionServiceHelpers.IsLoadingMeasures;

        /// <summary>
        /// Gets the selected measure from the list of Avizo2D specific background processings
        /// </summary>
        public string SelectedMeasure
        {
            get => selectedMeasure;
            set
            {
                if (selectedMeasure != value)
                {
                    selectedMeasure = value;
                    OnPropertyChanged(nameof(SelectedMeasure));
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the areas of interest of the measure are visualized as annotation layers
        /// </summary>
        public bool VisualizeAOI
        {
            get => visualizeAOI;
            set
            {
                if (visualizeAOI != value)
                {
                    visualizeAOI = value;
                    OnPropertyChanged(nameof(VisualizeAOI));
                }
            }
        }

        public string MeasureListComboBoxTooltip
        {
            get => measureListComboBoxTooltip;
            private set
            {
                // Calls Equals on the current field, so the field must be non-null before this
                // setter first runs; the constructor assigns it.
                if (!measureListComboBoxTooltip.Equals(value))
                {
                    measureListComboBoxTooltip = value;
                    OnPropertyChanged(nameof(MeasureListComboBoxTooltip));
                }
            }
        }

        public string ReloadMeasureListButtonTooltip
        {
            get => reloadMeasureListButtonTooltip;
            private set
            {
                // Same rule as the list tooltip: the field must already hold a value, which the
                // constructor supplies.
                if (!reloadMeasureListButtonTooltip.Equals(value))
                {
                    reloadMeasureListButtonTooltip = value;
                    OnPropertyChanged(nameof(ReloadMeasureListButtonTooltip));
                }
            }
        }

        /// <summary>
        /// Gets the selected measure recipe file path
        /// </summary>
        public string RecipeFilePath
        {
            get => recipeFilePath;
            set
            {
                if (recipeFilePath != value)
                {
                    recipeFilePath = value;
                    // The path and existence flag are stored and the change is raised before the
                    // throw, so a missing file still reaches the PropertyChanged handler, which
                    // re-queries OkCommand; CanValidateDialog then returns false.
                    recipeFileExists = File.Exists(value);
                    OnPropertyChanged(nameof(RecipeFilePath));
                    if (!recipeFileExists)
                    {
                        // Thrown only after the new value is kept, so RecipeFilePath and
                        // recipeFileExists stay on the missing file rather than the previous one.
                        throw new ValidationException("Recipe file not found.");
                    }
                }
            }
        }

        /// <summary>
        /// The active state of batch or image tile processing
        /// </summary>
        public bool IsRecipeProcessingRunning
        {
            get => isRecipeProcessingRunning;
            private set
            {
                if (value != isRecipeProcessingRunning)
                {
                    isRecipeProcessingRunning = value;
                    OnPropertyChanged(nameof(IsRecipeProcessingRunning));
                }
            }
        }

        /// <summary>
        /// The command to select the recipe file path
        /// </summary>
        public IMapsCommand BrowseForRecipeFileCommand { get; }

        /// <summary>
        /// The command to refresh/reload the list of measures
        /// </summary>
        public IMapsCommand ReloadMeasureListCommand { get; }

        /// <summary>
        /// The command to confirm batch/image tile processing
        /// </summary>
        public IMapsCommand OkCommand { get; }

        /// <summary>
        /// The command to abort batch/image tile processing
        /// </summary>
        public IMapsCommand CancelCommand { get; }

        /// <summary>
        /// Constructs a new instance of viewmodel for batch/image tile processing
        /// </summary>
        /// <param name="recipeProcessingService">The object to process queued jobs</param>
        /// <param name="selectionService">The object representing the selection state within MAPS</param>
        /// <param name="avizo2DConnectionService">The instance of the connection with Avizo 2D specific settings</param>
        /// <param name="avizo2DConfiguration">The application configuration data</param>
        public Avizo2DRecipeProcessingOptionsViewModel(IRecipeProcessingService recipeProcessingService, ISelectionService selectionService, IAvizo2DConnectionService avizo2DConnectionService,
                                                       IAvizo2DConfiguration avizo2DConfiguration)
        {
            Title = "Recipe Processing";

            this.recipeProcessingService = recipeProcessingService;
            this.selectionService = selectionService;
            this.avizo2DConfiguration = avizo2DConfiguration;
            this.avizo2DConnectionService = avizo2DConnectionService;

            BrowseForRecipeFileCommand = new MapsCommand(_ => BrowseForRecipeFile(), nameof(BrowseForRecipeFileCommand));
            ReloadMeasureListCommand = new MapsCommand(_ => avizo2DConnectionService.ReloadMeasureListAsync(), CanReloadMeasureList, nameof(ReloadMeasureListCommand));
            OkCommand = new MapsCommand(_ => Validate(), CanValidateDialog, nameof(OkCommand));
            CancelCommand = new MapsCommand(_ => Close(), nameof(CancelCommand));

            measureListComboBoxTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultList;
            reloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultReload;

            this.recipeProcessingService.JobStateChanged += RecipeProcessingService_JobStateChange;
            Avizo2DConnectionServiceHelpers.IsLoadingMeasuresChanged += Avizo2DConnectionServiceHelpers_IsLoadingMeasuresChanged;

            // Assigned to the field, not the property, so no change notification fires while the
            // object is still being built.
            isRecipeProcessingRunning = recipeProcessingService.VerifyRecipeProcessingJobsRunning();
            // Subscribed after the fields are set, so the setup above raises nothing through this
            // handler.
            PropertyChanged += Avizo2DRecipeProcessingOptionsViewModel_PropertyChanged;
            avizo2DConnectionService.Connection.InstanceSettings.PropertyChanged += Avizo2DInstanceSettings_PropertyChanged;
            // Raised once so bindings read the measure list present when the dialog opens; later
            // changes arrive through the instance settings handler.
            OnPropertyChanged(nameof(MeasureList));
        }

        /// <inheritdoc/>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                // Close removes the same handlers; removing a handler that is not subscribed does
                // nothing, so disposing after Close is harmless.
                avizo2DConnectionService.Connection.InstanceSettings.PropertyChanged -= Avizo2DInstanceSettings_PropertyChanged;
                PropertyChanged -= Avizo2DRecipeProcessingOptionsViewModel_PropertyChanged;
                Avizo2DConnectionServiceHelpers.IsLoadingMeasuresChanged -= Avizo2DConnectionServiceHelpers_IsLoadingMeasuresChanged;
                recipeProcessingService.JobStateChanged -= RecipeProcessingService_JobStateChange;
            }
            base.OnDispose(disposing);
        }

        /// <summary>
        /// Determines if the list of measures can be reloaded and updates the tooltips accordingly
        /// </summary>
        /// <returns>True if the Avizo 2D instance connection is established and neither recipe processing nor measure loading is running</returns>
        private bool CanReloadMeasureList()
        {
            // Branch order decides which tooltip is shown when several conditions hold at once;
            // only the loading branch and the final branch touch the combo box tooltip.
            if (avizo2DConnectionService.Connection.State == Common.TcpConnection.ConnectionState.Connected)
            {
                // Each CanExecute query may rewrite the tooltips, so they follow whichever
                // condition was checked last.
                ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.NotAvailable;
                return false;
            }
            else if (IsRecipeProcessingRunning)
            {
                ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.CannotReload;
                return false;
            }
            else if (IsLoadingMeasures)
            {
                MeasureListComboBoxTooltip = ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.RetrieveInProgress;
                return false;
            }
            else
            {
                MeasureListComboBoxTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultList;
                ReloadMeasureListButtonTooltip = Avizo2DConstants.MeasureGroupTooltip.DefaultReload;
            }

            return true;
        }

        private bool CanValidateDialog()
        {
            return recipeFileExists;
        }

        /// <summary>
        /// Opens a new Windows file explorer system dialog window to select a recipe file path
        /// </summary>
        private void BrowseForRecipeFile()
        {
            string initialPath;
            // Start folder preference: configured recipe directory, then the host shared path,
            // then the special folder; blank or whitespace values are skipped.
            if (!string.IsNullOrWhiteSpace(avizo2DConfiguration.DefaultRecipeDirectory))
            {
                initialPath = avizo2DConfiguration.DefaultRecipeDirectory;
            }
            else if (!string.IsNullOrWhiteSpace(avizo2DConnectionService.Connection.ConnectionSettings.MapsHostSharedPath))
            {
                initialPath = avizo2DConnectionService.Connection.ConnectionSettings.MapsHostSharedPath;
            }
            else
            {
                initialPath = System.Environment.GetFolderPath(Environment.SpecialFolder.MyComputer);
            }

            Maps.Plugins.Interfaces.Services.DialogService.FilePromptResults filePromptResults = dialogService.PromptForOpenFile("Select recipe file path folder",
                                                                                                     initialPath,
                                                                                                     extensionFilter: "HXISP files (*.hxisp)|*.hxisp",
                                                                                                     defaultExtension: "hxisp");
            // Only an OK result changes the path; a cancelled prompt keeps the previous value and
            // raises nothing. Assigning a missing file throws ValidationException from the setter.
            if (filePromptResults.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.OK)
            {
                RecipeFilePath = filePromptResults.SelectedFilename;
            }
        }

        /// <summary>
        /// Closes the dialog and queues the recipe processing when the user clicks the OK confirmation button
        /// </summary>
        private void Validate()
        {
            // Close runs first and removes the handlers, so job state events raised while queuing
            // no longer update this view model; the fields read below are unaffected.
            Close();

            //Add the recipe processing to the queue for the appropriate layer
            if (selectionService.CurrentLayer is ITileLayer tileLayer)
            {
                recipeProcessingService.QueueTilesetRecipeProcessingJobAsync(tileLayer, RecipeFilePath, SelectedMeasure, VisualizeAOI);
            }
            else if (selectionService.CurrentLayer is IImageLayer imageLayer)
            {
                recipeProcessingService.QueueImageRecipeProcessingJobAsync(imageLayer, RecipeFilePath, SelectedMeasure, VisualizeAOI);
            }
            else
            {
                // Reached when there is no current layer or it is neither a tile nor an image
                // layer; nothing is queued.
                dialogService.ShowUnexpectedError("Cannot queue recipe processing because the current layer is either null or a non image layer");
            }
        }

        /// <summary>
        /// Called when a StateChanged event occurs in the recipe processing service
        /// </summary>
        private void RecipeProcessingService_JobStateChange(object sender, EventArgs e)
        {
            // The event carries plain EventArgs, so the running state is queried again instead of
            // read from the event.
            IsRecipeProcessingRunning = Avizo.Common.Locator.FactoryLocator.Current.GetService<IRecipeProcessingService>().VerifyRecipeProcessingJobsRunning();
        }

        /// <summary>
        /// Called when the state of the list of measures loaded is changed
        /// </summary>
        private void Avizo2DConnectionServiceHelpers_IsLoadingMeasuresChanged(object sender, EventArgs e)
        {
            // The helper exposes a static flag with no per-instance notification; this relays it
            // so bindings and the handler below see the change.
            OnPropertyChanged(nameof(IsLoadingMeasures));
        }

        /// <summary>
        /// Called when the list of Avizo 2D specific measures is changed
        /// </summary>
        private void Avizo2DInstanceSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // nameof yields only the last identifier, "MeasuresList", which is what the settings
            // raise.
            if (e.PropertyName == nameof(avizo2DConnectionService.Connection.InstanceSettings.MeasuresList))
            {
                OnPropertyChanged(nameof(MeasureList));
            }
        }

        /// <summary>
        /// Called when any properties of this viewmodel change
        /// </summary>
        private void Avizo2DRecipeProcessingOptionsViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // Any change to the path or the measure makes the OK button re-evaluate whether it
                // can run.
                case nameof(RecipeFilePath):
                case nameof(SelectedMeasure):
                    OkCommand.RaiseCanExecuteChanged();
                    break;
                // Either condition can enable or disable reloading, and re-evaluating also
                // refreshes the tooltips.
                case nameof(IsLoadingMeasures):
                case nameof(IsRecipeProcessingRunning):
                    ReloadMeasureListCommand.RaiseCanExecuteChanged();
                    break;
                default:
                    break;
            }
        }

        /// <inheritdoc/>
        public override void Close()
        {
            // The same handlers are removed in OnDispose; each removal here is a no-op if already
            // done.
            recipeProcessingService.JobStateChanged -= RecipeProcessingService_JobStateChange;
            avizo2DConnectionService.Connection.InstanceSettings.PropertyChanged -= Avizo2DInstanceSettings_PropertyChanged;
            Avizo2DConnectionServiceHelpers.IsLoadingMeasuresChanged -= Avizo2DConnectionServiceHelpers_IsLoadingMeasuresChanged;
            PropertyChanged -= Avizo2DRecipeProcessingOptionsViewModel_PropertyChanged;

            base.Close();
        }
    }
}
