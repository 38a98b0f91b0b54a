/*
 * Backs the settings page for the connection to the remote analysis PC. It edits the connectivity
 * mode, hosts, shared folders, NAT hostname and timeout, writes them to the connection's
 * IAvizo2DConnectionSettings in Apply, and reloads them in ImportSettings. Changing Connectivity
 * runs UpdateSettings, which fills in default hosts and folders and then recomputes whether
 * verification is possible, and UpdateLabels, which swaps the field captions. VerifyConnection
 * runs on a worker task and tests the unsaved values through a temporary connection, showing a
 * progress dialog while it checks version, shared folders and features. The verify command is also
 * blocked while recipe-processing jobs run, and the job-state event handler that re-evaluates it
 * is detached in OnDispose.
 */
using Maps.Avizo.Common;
using Maps.Avizo.Common.Helpers;
using Maps.Avizo.Common.Locator;
using Maps.Avizo.Common.ViewModels;
using Maps.Avizo2D.Plugin.Configuration.Interfaces;
using Maps.Avizo2D.Plugin.Configuration.Utils;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;
using Maps.Avizo2D.Plugin.Service;
using Maps.Avizo2D.Plugin.Service.Helpers;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using Maps.Avizo2D.Plugin.Views;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;

namespace Maps.Avizo2D.Plugin.ViewModels
{
    /// <summary>
    /// The host and shared-folder properties such as MapsIpAddress and AvizoSharedFolder are
    /// inherited from SettingsViewModel; this class reads them, sets mode defaults on them and
    /// copies them into a2DConnectionSettings.
    /// </summary>
    public class Avizo2DSettingsViewModel : SettingsViewModel, ICommunicationParameters
    {
        /// <summary>
        /// Fixed target version. CanTestConnection passes it to ConfigurationHelper to decide
        /// whether verification is offered at all, and VerifyConnection uses its Supports check to
        /// accept or reject the version the remote side reports.
        /// </summary>
        private const Avizo2DVersions selectedVersion = Avizo2DVersions.A2DAnalyzer20211;
        private readonly IEventAggregator eventAggregator;

        private readonly IAvizo2DConnectionSettings a2DConnectionSettings;
        private readonly IRecipeProcessingService a2DRecipeProcessingService;
        private readonly IAvizo2DConnectionService avizo2DConnectionService;

        private string a2dNatHostname;
        private bool canVerifyConnection;
        /// <summary>
        /// resourceTemplateName is declared before contentSpcSetupTemplate, so it is already
        /// assigned when ReadTemplate runs during static initialization. If the resource is absent,
        /// the StreamReader receives a null stream and type initialization fails.
        /// </summary>
        private static readonly string resourceTemplateName = "Maps.Avizo2D.Plugin.Configuration.Template.Maps-Avizo2D-SupportPC-Template.bat";
        private static readonly string contentSpcSetupTemplate = ReadTemplate(resourceTemplateName);
        private static readonly string setupSpcFileName = "Maps-Amira-Avizo2D-Setup.bat";
        private static readonly string setupSPCNATTooltipLabel = "Allow to setup Support PC for NAT connectivity between Maps and Amira-Avizo2D.";
        private int timeOut;
        private bool isValidTimeOut;
        private bool isAvizoEnabled;
        private string connectionTooltip;
        private ConnectionType connectivity;
        private bool isProcessingJobsRunning;

        /// <summary>
        /// Read anew on each access. GenerateSpcSetupFile uses it as the fourth template argument.
        /// </summary>
        private string defaultMpcIp => Environment.MachineName;

        /// <summary>
        /// Resolved through FactoryLocator on every read. UpdateSettings uses it as the remote host
        /// in NAT mode.
        /// </summary>
        private string defaultSpcIp => FactoryLocator.Current.GetService<IAvizo2DConfiguration>().DefaultSpcIp;

        /// <summary>
        /// Both dialog services are looked up on each access rather than stored.
        /// </summary>
        private IDialogFactoryService dialogFactoryService => MapsServices.GetService<IDialogFactoryService>();
        private IDialogService dialogService => MapsServices.GetService<IDialogService>();
        /// <summary>
        /// No equality check here, so assigning the current value still marks the page dirty. The
        /// setter refreshes ConnectionTypeList and then forces Connectivity to agree: enabling
        /// while Connectivity is None selects Local, and disabling selects None.
        /// </summary>
        public bool IsAvizoEnabled
        {
            get => isAvizoEnabled;
            set
            {
                isAvizoEnabled = value;
                IsDirty = true;

                OnPropertyChanged(nameof(IsAvizoEnabled));
                OnPropertyChanged(nameof(ConnectionTypeList));

                ChangeDefaultConnectivity(value);
            }
        }

        /// <summary>
        /// Hostname of Amira-Avizo2D PC label.
        /// </summary>
        public string A2dNatHostnameLabel => "Hostname of Amira-Avizo2D PC";

        /// <summary>
        /// Gets the command to browse for shared folder.
        /// </summary>
        public IMapsCommand BrowseSharedFolderCommand { get; }

        /// <summary>
        /// Setup needs a non-blank NAT hostname, because it is a format argument of the generated
        /// script, and the same conditions that enable verification.
        /// </summary>
        public bool CanSetupSPCNAT => !string.IsNullOrWhiteSpace(A2dNatHostname) && CanVerifyConnection;

        /// <summary>
        /// Gets if the can verify connection command should be raised.
        /// </summary>
        public override bool CanVerifyConnection => canVerifyConnection;

        /// <summary>
        /// A new list is built on each read. While enabled, None is filtered out so it cannot be
        /// chosen; while disabled, every enum value, including None, is offered.
        /// </summary>
        public List<ConnectionType> ConnectionTypeList
        {
            get
            {
                if (IsAvizoEnabled)
                {
                    return Enum.GetValues(typeof(ConnectionType))
                    .Cast<ConnectionType>()
                    .Where(x => x != ConnectionType.None)
                    .ToList();
                }
                return Enum.GetValues(typeof(ConnectionType))
                    .Cast<ConnectionType>()
                    .ToList();

            }
        }

        /// <summary>
        /// Gets the command to setup of Support PC.
        /// </summary>
        public IMapsAsyncCommand SetupSPCNATCommand { get; }

        /// <summary>
        /// Gets the SetupSPCNAT command tooltip.
        /// </summary>
        public string SetupSPCNATTooltip =>
            string.IsNullOrWhiteSpace(A2dNatHostname)
            ? null
            : setupSPCNATTooltipLabel;

        /// <summary>
        /// Gets the command to verify the connection with Amira-Avizo2D.
        /// </summary>
        public IMapsCommand VerifyConnectionCommand { get; }

        /// <inheritdoc />
        public override bool IsValid => base.IsValid && isValidTimeOut;

        /// <summary>
        /// The valid range is 1 to 60 inclusive. For example, 30 sets isValidTimeOut true. 0 or 61
        /// is still stored, marks the page dirty and makes IsValid false before ValidationException
        /// is thrown. Assigning the value already held does nothing and does not throw.
        /// </summary>
        public int TimeOut
        {
            get => timeOut;

            set
            {
                if (timeOut != value)
                {
                    timeOut = value;
                    IsDirty = true;

                    OnPropertyChanged(nameof(TimeOut));

                    if (timeOut > 0 && timeOut <= 60)
                    {
                        isValidTimeOut = true;
                        OnPropertyChanged(nameof(IsValid));

                    }
                    else
                    {
                        //This is used to show an error just when the user enter the value and it is invalid.
                        isValidTimeOut = false;
                        OnPropertyChanged(nameof(IsValid));
                        throw new ValidationException("Field must be rang between 1 and 60 seconds.");
                    }
                }
            }
        }

        /// <summary>
        /// A change marks the page dirty, and RaiseSetupPCChanged refreshes the hostname,
        /// CanSetupSPCNAT and SetupSPCNATTooltip bindings together.
        /// </summary>
        public string A2dNatHostname
        {
            get => a2dNatHostname;
            set
            {
                if (a2dNatHostname != value)
                {
                    IsDirty = true;
                    a2dNatHostname = value;
                    RaiseSetupPCChanged();
                }
            }
        }

        public string AvizoIpAddressLabel { get; private set; }
        public string AvizoSharedFolderLabel { get; private set; }

        /// <summary>
        /// CanTestConnection sets this tooltip as a side effect each time it is evaluated.
        /// </summary>
        public string ConnectionTooltip
        {
            get => connectionTooltip;
            set
            {
                if (connectionTooltip != value)
                {
                    connectionTooltip = value;
                    OnPropertyChanged(nameof(ConnectionTooltip));
                }
            }
        }

        /// <summary>
        /// A mode change runs a fixed chain. UpdateSettings applies the mode's defaults and
        /// recomputes canVerifyConnection, UpdateLabels swaps the captions, and IsValid and
        /// OnAreSettingsChanged are raised. The shared-path sync runs last, so in Local mode it
        /// copies the project folder that UpdateSettings just put in MapsSharedFolder.
        /// </summary>
        public ConnectionType Connectivity
        {
            get => connectivity;

            set
            {
                if (connectivity != value)
                {
                    connectivity = value;
                    IsDirty = true;

                    OnPropertyChanged(nameof(Connectivity));

                    UpdateSettings(connectivity);
                    UpdateLabels(connectivity);
                    OnPropertyChanged(nameof(IsValid));

                    OnAreSettingsChanged();

                    SyncSharedPathsIfLocalConnection();
                }
            }
        }

        /// <inheritdoc/>
        public override bool IsDirty
        {
            get => isDirty;
            protected set
            {
                // Change notification only fires on an actual transition, and OnAreSettingsChanged
                // also refreshes the NAT setup bindings.
                if (isDirty != value)
                {
                    isDirty = value;
                    OnAreSettingsChanged();
                }
            }
        }

        public string MapsIpAddressLabel { get; private set; }

        public string MapsSharedFolderLabel { get; private set; }

        /// <summary>
        /// The base receives the ConnectionSettings of the service's connection. The same property
        /// is read again into a2DConnectionSettings, which Apply writes to.
        /// </summary>
        public Avizo2DSettingsViewModel(
            IAvizo2DConnectionService avizo2DConnectionService,
            IRecipeProcessingService a2DRecipeProcessingService) : base(avizo2DConnectionService.Connection.ConnectionSettings)
        {
            // Subscribed before any setter below can raise it.
            AreVerifyConnectionChanged += a2DSettingsViewModelBase_VerifyConnectionChanged;
            this.avizo2DConnectionService = avizo2DConnectionService;
            eventAggregator = MapsServices.GetService<IEventAggregator>();
            a2DConnectionSettings = avizo2DConnectionService.Connection.ConnectionSettings;
            // The backing field is set directly, so no dirty flag, notification or range check
            // runs, and the loaded value is treated as valid.
            timeOut = a2DConnectionSettings.TimeOut;
            isValidTimeOut = true;
            this.a2DRecipeProcessingService = a2DRecipeProcessingService;
            MapsSharedFolderLabel = "Shared project folder path from Maps PC:";
            AvizoSharedFolderLabel = "Shared project folder path from Amira-Avizo2D PC:";
            // Created before Connectivity is assigned: whenever that setter's chain runs,
            // UpdateSettings ends in RaiseCanVerifyConnectionChanged, which calls this command.
            VerifyConnectionCommand = new MapsCommand(DoVerifyConnection, CanTestConnection, nameof(VerifyConnectionCommand), false);
            // If the field already holds None, this setter does nothing, so the notification,
            // UpdateSettings, UpdateLabels and command refresh below are run explicitly either
            // way.
            Connectivity = ConnectionType.None;

            //App settings View commands
            SetupSPCNATCommand = new MapsAsyncCommand(_ => SetupSPCForNAT(), nameof(SetupSPCNATCommand), false);
            BrowseSharedFolderCommand = new MapsCommand(_ => BrowseSharedFolder(), nameof(BrowseSharedFolderCommand), false);

            OnPropertyChanged(nameof(Connectivity));
            UpdateSettings(connectivity);
            UpdateLabels(connectivity);
            VerifyConnectionCommand.RaiseCanExecuteChanged();
            // Cleared last, because the setters above mark the page dirty.
            IsDirty = false;

            // Detached again in OnDispose so the service's event does not keep this view model
            // reachable.
            a2DRecipeProcessingService.JobStateChanged += a2DRecipeProcessingService_JobStateChanged;
        }

        /// <inheritdoc/>
        protected override void OnDispose(bool disposing)
        {
            if (disposing)
            {
                a2DRecipeProcessingService.JobStateChanged -= a2DRecipeProcessingService_JobStateChanged;
                AreVerifyConnectionChanged -= a2DSettingsViewModelBase_VerifyConnectionChanged;
            }
            base.OnDispose(disposing);
        }

        /// <inheritdoc/>
        public override ApplySettingsResult Apply()
        {
            // Runs before the dirty check, so in Local mode AvizoSharedFolder already equals
            // MapsSharedFolder when the paths are copied into the settings.
            SyncSharedPathsIfLocalConnection();

            if (IsDirty)
            {
                base.Apply();

                // The page values are written into the shared settings object only when something
                // changed, after the base Apply has run.
                a2DConnectionSettings.MapsHost = MapsIpAddress;
                a2DConnectionSettings.AvizoHost = AvizoIpAddress;
                a2DConnectionSettings.AvizoHostSharedPath = AvizoSharedFolder;
                a2DConnectionSettings.MapsHostSharedPath = MapsSharedFolder;

                a2DConnectionSettings.Connectivity = Connectivity;
                a2DConnectionSettings.A2DHostname = A2dNatHostname;

                a2DConnectionSettings.TimeOut = TimeOut;

                IsDirty = false;
            }
            // Runs even when nothing was dirty. The validity refresh, instance-settings completion
            // and the saved-status message go to a pool thread that is not awaited, so Success is
            // returned before that work finishes. The message is marshalled back to the UI thread
            // by BeginPublishOnUIThread.
            _ = Task.Run(() =>
            {
                Avizo2DConnectionServiceHelpers.UpdateConnectionSettingsValidity();

                avizo2DConnectionService.Connection.FinishInstanceSettingsApplied();

                eventAggregator.BeginPublishOnUIThread(new MainTabControlViewModelStatusChanged(isSettingsSaved: true));
            });

            return ApplySettingsResult.Success;
        }

        /// <summary>
        /// Prompts for the shared folder of this PC.
        /// </summary>
        public void BrowseSharedFolder()
        {
            // The prompt opens at the current shared folder, and only an OK result replaces it;
            // any other result keeps the old path.
            var result = dialogService.PromptForDirectory(MapsSharedFolder, "Select default folder", true, Environment.SpecialFolder.MyComputer);

            if (result.Result == MessageDialog.Result.OK)
            {
                this.MapsSharedFolder = result.SelectedPath;
            }
        }

        /// <inheritdoc />
        public override void ImportSettings()
        {
            // Connectivity is restored first and IsAvizoEnabled is derived from it.
            // ChangeDefaultConnectivity then finds nothing to change: a saved Local, Direct or NAT
            // stays as it is, and None stays None.
            Connectivity = a2DConnectionSettings.Connectivity;
            IsAvizoEnabled = Connectivity != ConnectionType.None;
            base.ImportSettings();
            // Written to the fields directly, bypassing dirty marking and the TimeOut range check.
            // The hostname notification comes later through OnAreSettingsChanged, which calls
            // RaiseSetupPCChanged.
            timeOut = a2DConnectionSettings.TimeOut;
            a2dNatHostname = a2DConnectionSettings.A2DHostname;
            OnPropertyChanged(nameof(TimeOut));
            OnPropertyChanged(nameof(Connectivity));
            // Runs after the base import, so each mode's defaults overwrite what the import put in
            // those fields: Local's machine name and project folder, Direct's local host, and
            // NAT's default support PC address.
            UpdateSettings(connectivity);
            UpdateLabels(connectivity);
            RaiseCanVerifyConnectionChanged();
            // Clearing IsDirty only notifies if the flag changed, so OnAreSettingsChanged is
            // called explicitly to guarantee that the settings and NAT bindings refresh.
            IsDirty = false;
            OnAreSettingsChanged();
        }

        /// <summary>
        /// Generates the setup script in MapsSharedFolder, shows the steps in a dialog built with
        /// ButtonPreset.Cancel, and deletes the script again when the dialog result is Cancel. For
        /// any other result the file stays.
        /// </summary>
        public void SetupSPCForNAT()
        {
            StringBuilder msg = new StringBuilder($"Please follow the next steps to setup Support PC for Amira-Avizo2D:");
            msg.AppendLine("\n1 - Switch to the Support PC.");
            msg.AppendLine("2 - Locate the shared folder.");
            msg.AppendLine($"3 - Double-click the file named '{setupSpcFileName}'");
            msg.AppendLine("4 - Test connections to verify setup.");

            IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> dialog = dialogFactoryService.CreateSimpleMessageBoxDialog("Setup", msg.ToString(), ButtonPreset.Cancel);

            // Written before the dialog opens, so the file already exists while the user follows
            // the steps.
            string setupFileName = GenerateSpcSetupFile();

            dialog.ShowDialog();

            if (dialog.Result == MessageDialog.Result.Cancel)
            {
                if (File.Exists(setupFileName))
                {
                    File.Delete(setupFileName);
                }
            }

            RaiseSetupPCChanged();
        }

        public void VerifyConnection()
        {
            // Synced first so that a Local test sends matching shared folders.
            SyncSharedPathsIfLocalConnection();

            // Cancel is called before GetToken. Any verification still running is signalled to
            // stop, and this run uses the token obtained afterwards.
            CancellationConnection.Cancel();
            var currentToken = CancellationConnection.GetToken();

            string connectionMsg = string.Empty;
            var supportedFeatures = new List<KeyValuePair<string, string>>();

            var communicationSucceeded = false;
            int progressPercentage = 0;
            // Each completed stage adds 20: 20 for the version request, 40 before the
            // compatibility check, 60 before the shared-folder test, 80 before the feature
            // queries, and 100 when the block ends.
            int percentageStep = 20;

            using (IProgressDialogViewModel<IProgressContentViewModel> loading = dialogFactoryService.CreateProgressDialog("Communication verification", "Verifying connection with Amira-Avizo2D. Please wait..."))
            {
                // Closing the dialog does not cancel it directly. Its own cancellation is
                // forwarded to CancellationConnection.Cancel, which is the token source the
                // requests and the final check use.
                loading.CancelOnClose = false;
                loading.CancellationToken.Register(CancellationConnection.Cancel, useSynchronizationContext: false);

                loading.ShowDialog();
                loading.Content.Description = "Initializing connection ...";

                var settings = FactoryLocator.Current.GetService<IAvizo2DConfiguration>();

                // A temporary connection built from the unsaved page values and the configured
                // default ports, so the test checks what the user entered rather than the applied
                // settings.
                Avizo2DConnection avizo2DConnection = new Avizo2DConnection(new Avizo2DConnectionSettings(settings.DefaultAvizo2DPort, settings.DefaultMapsPort)
                {
                    AvizoHost = AvizoIpAddress,
                    MapsHost = MapsIpAddress,
                    AvizoHostSharedPath = AvizoSharedFolder,
                    MapsHostSharedPath = MapsSharedFolder,
                    Connectivity = Connectivity,
                    TimeOut = TimeOut
                },
                new Avizo2DInstanceSettings()
                );

                loading.Content.Description = "Verifying Amira-Avizo2D connection ...";

                progressPercentage = percentageStep;
                loading.Content.UpdateProgress(progressPercentage);
                ICommandResult<Version> resultVersion = avizo2DConnectionService
                                                            .GetVersion(cancellationToken: currentToken,
                                                                        avizo2DConnection: avizo2DConnection);

                loading.Content.Description = "Verifying Amira-Avizo2D version compatibility ...";

                progressPercentage = progressPercentage + percentageStep;
                loading.Content.UpdateProgress(progressPercentage);

                // An abort returns with no message. The using block still disposes the progress
                // dialog.
                if (resultVersion.Status == CommandStatus.Abort)
                {
                    return;
                }

                // Failure and timeout both give the service's error text plus advice to check the
                // settings, and no feature query is made.
                if (resultVersion.Status == CommandStatus.Fail ||
                    resultVersion.Status == CommandStatus.Timeout)
                {
                    connectionMsg += resultVersion.ErrorMessage +
                                    Environment.NewLine +
                                    Environment.NewLine +
                                    "Please verify connection settings.";
                }
                else if (!selectedVersion.Supports(resultVersion.ResultObject))
                {
                    connectionMsg = $"Compatibility issue: The version '{resultVersion.ResultMessage}' is unsupported by Maps." +
                        Environment.NewLine +
                        "Connection could not be established.";
                }
                else
                {
                    loading.Content.Description = "Testing shared folders compatibility ...";

                    progressPercentage = progressPercentage + percentageStep;
                    loading.Content.UpdateProgress(progressPercentage);

                    ICommandResult<bool?> resultIsConnectionReady = avizo2DConnectionService
                                                        .IsConnectionReady(cancellationToken: currentToken,
                                                        avizo2DConnection: avizo2DConnection);

                    if (resultIsConnectionReady.Status == CommandStatus.Success)
                    {
                        // A null answer counts as false, meaning connected but with folders that
                        // do not match.
                        if (resultIsConnectionReady.ResultObject.HasValue && resultIsConnectionReady.ResultObject.Value)
                        {
                            communicationSucceeded = true;

                            loading.Content.Description = "Retrieving supported features ...";

                            progressPercentage = progressPercentage + percentageStep;
                            loading.Content.UpdateProgress(progressPercentage);

                            supportedFeatures = GetA2DSupportedFeatures(avizo2DConnection, currentToken);

                            connectionMsg = "Connection enabled to " + avizo2DConnection.ConnectionSettings.AvizoHost
                                            + " and shared folder from Maps and Amira-Avizo2D PCs are pointing to the same path.";
                        }
                        else
                        {
                            connectionMsg = "Connection enabled to " + avizo2DConnection.ConnectionSettings.AvizoHost
                                + " but shared folder from Maps and Amira-Avizo2D PCs are NOT pointing to the same path." + Environment.NewLine
                                + "Please verify your shared folder configuration.";
                        }
                    }
                    else
                    {
                        // Any status other than Success shows the service's error text, or an
                        // empty message when that text is null.
                        connectionMsg = resultIsConnectionReady.ErrorMessage ?? "";
                    }
                }

                loading.Content.UpdateProgress(100);
            }

            var title = "Connection to Amira-Avizo2D";

            // No result dialog appears if cancellation was requested meanwhile, for example by
            // closing the progress dialog or by a newer verification.
            if (!currentToken.IsCancellationRequested)
            {
                if (communicationSucceeded)
                {
                    // A count of 4 means every feature query succeeded, because
                    // GetA2DSupportedFeatures adds one entry per query and stops at the first
                    // failure. For example, a failed CSV query leaves 2 entries, so the warning is
                    // appended, logged and shown in the plain message box.
                    if (supportedFeatures.Count == 4)
                    {
                        ShowSupportedFeatures(title, connectionMsg, supportedFeatures);
                        return;
                    }
                    else
                    {
                        connectionMsg += Environment.NewLine + "This Amira-Avizo2D settings are not compatible with Maps.";
                        Properties.Log.Warning(connectionMsg);
                    }
                }

                // Reached for every failure path and for a successful connection with an
                // incomplete feature list.
                dialogService.ShowMessage(title,
                                  connectionMsg,
                                  ButtonPreset.OK,
                                  DialogIcon.Information);
            }
        }

        private void ChangeDefaultConnectivity(bool isEnabled)
        {
            if (isEnabled && Connectivity == ConnectionType.None)
            {
                Connectivity = ConnectionType.Local;
            }
            if (!isEnabled)
            {
                Connectivity = ConnectionType.None;

            }

            // Raised even when Connectivity did not change, after the caller has already announced
            // the new ConnectionTypeList.
            OnPropertyChanged(nameof(Connectivity));
        }

        private static string ReadTemplate(string resourceTemplate)
        {
            // Reads this assembly's embedded resource by its full manifest name.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceTemplate))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        /// <inheritdoc/>
        protected override void OnAreSettingsChanged()
        {
            // Every settings change refreshes the NAT setup bindings before the base handling
            // runs.
            RaiseSetupPCChanged();

            base.OnAreSettingsChanged();
        }

        /// <inheritdoc/>
        protected override
        void SynchronizeProperties()
        {
            base.SynchronizeProperties();

            // After the base synchronizes, Local mode again forces the remote shared folder to
            // equal the local one.
            SyncSharedPathsIfLocalConnection();
        }

        /// <summary>
        /// Amira-Avizo2D Recipe Processing service Job State Changed.
        /// Raise test connection button status.
        /// </summary>
        /// <param name="sender">Amira-Avizo2D Core Service.</param>
        /// <param name="jobEventArgs">Event Args.</param>
        private void a2DRecipeProcessingService_JobStateChanged(object sender, EventArgs jobEventArgs)
        {
            VerifyConnectionCommand.RaiseCanExecuteChanged();
        }

        private void a2DSettingsViewModelBase_VerifyConnectionChanged(object sender, EventArgs e)
        {
            RaiseCanVerifyConnectionChanged();
        }

        /// <summary>
        /// Determines whether the verify connection, create and setup shared directory command can execute or not.
        /// </summary>
        /// <returns>True if on idle state and all fields have a valid entry, false otherwise.</returns>
        private bool CanTestConnection()
        {
            // Evaluated on every CanExecute query. Each time, it asks the processing service
            // whether jobs are running and rewrites ConnectionTooltip. The local
            // canVerifyConnection shadows the field, which is read through this.
            if (ConfigurationHelper.CanConvertToAvizo2DInstanceVersions(selectedVersion))
            {
                isProcessingJobsRunning = a2DRecipeProcessingService.VerifyRecipeProcessingJobsRunning();

                bool canVerifyConnection = isProcessingJobsRunning == false && this.canVerifyConnection;
                ConnectionTooltip = canVerifyConnection ? "Verify connection to Amira-Avizo2D" : "Cannot verify connection to Amira-Avizo2D. A recipe processing job is running.";
                return canVerifyConnection;
            }
            ConnectionTooltip = "This feature is not supported by the selected version.";
            return false;

        }

        /// <summary>
        /// Raises the can verify connection changed.
        /// </summary>
        public void RaiseCanVerifyConnectionChanged()
        {
            // All four host and folder fields must be non-empty and the base must allow
            // verification. For example, Direct mode clears AvizoIpAddress when it equals this
            // machine's name, which keeps verification off until a remote host is entered.
            bool value = !string.IsNullOrEmpty(AvizoIpAddress) &&
                          !string.IsNullOrEmpty(AvizoSharedFolder) &&
                          !string.IsNullOrEmpty(MapsIpAddress) &&
                          !string.IsNullOrEmpty(MapsSharedFolder) &&
                          base.CanVerifyConnection;

            // The property notification is raised only on change, but the command is always
            // re-queried because its CanExecute also depends on running jobs and the selected
            // version.
            if (value != canVerifyConnection)
            {
                canVerifyConnection = value;
                OnPropertyChanged(nameof(CanVerifyConnection));
            }

            VerifyConnectionCommand.RaiseCanExecuteChanged();
        }

        private void DoVerifyConnection(object o)
        {
            // Started on a separate task and not awaited, so the blocking requests and progress
            // dialog do not run on the caller's thread.
            Task.Factory.StartNew(() => VerifyConnection());
        }

        private string GenerateSpcSetupFile()
        {
            // The template placeholders 0 to 3 receive, in order, the remote port, the NAT
            // hostname, the local port and this machine's name.
            var contentSPC = string.Format(contentSpcSetupTemplate,
                                             a2DConnectionSettings.AvizoPort,
                                             A2dNatHostname,
                                             a2DConnectionSettings.MapsPort,
                                             defaultMpcIp
                                            );

            // Any existing file of that name in the shared folder is overwritten.
            var destFilePath = Path.Combine(MapsSharedFolder, setupSpcFileName);
            File.WriteAllText(destFilePath, contentSPC);

            return destFilePath;
        }

        private void RaiseSetupPCChanged()
        {
            OnPropertyChanged(nameof(A2dNatHostname));
            OnPropertyChanged(nameof(CanSetupSPCNAT));
            OnPropertyChanged(nameof(SetupSPCNATTooltip));
        }

        private void SyncSharedPathsIfLocalConnection()
        {
            // Applies only in Local mode with a non-null MapsSharedFolder. Both hosts are this
            // machine there, so the remote path is made identical to the local one.
            if (Connectivity == ConnectionType.Local && AvizoSharedFolder != MapsSharedFolder && MapsSharedFolder != null)
            {
                AvizoSharedFolder = MapsSharedFolder;
            }
        }

        private void UpdateLabels(ConnectionType connectivity)
        {
            switch (connectivity)
            {
                // None uses the same captions as Local.
                case ConnectionType.None:
                case ConnectionType.Local:
                    MapsIpAddressLabel = string.Empty;
                    AvizoIpAddressLabel = string.Empty;
                    MapsSharedFolderLabel = "Maps - Amira-Avizo2D folder";
                    AvizoSharedFolderLabel = string.Empty;
                    break;

                case ConnectionType.Direct:
                    MapsIpAddressLabel = string.Empty;
                    AvizoIpAddressLabel = "Hostname of Amira-Avizo2D PC";
                    MapsSharedFolderLabel = "Shared folder path from this PC";
                    AvizoSharedFolderLabel = "Shared folder path from Amira-Avizo2D PC";
                    break;

                case ConnectionType.NAT:
                    MapsIpAddressLabel = "Hostname of Support PC";
                    AvizoIpAddressLabel = string.Empty;
                    MapsSharedFolderLabel = "Shared folder path from this PC";
                    AvizoSharedFolderLabel = "Shared folder path from Amira-Avizo2D PC";
                    break;

                // Any value outside the four handled cases throws NotImplementedException, which
                // also applies in UpdateSettings.
                default:
                    throw new NotImplementedException(string.Format("No implementation for connectivity type {0}", connectivity));
            }

            OnPropertyChanged(nameof(MapsIpAddressLabel));
            OnPropertyChanged(nameof(AvizoIpAddressLabel));
            OnPropertyChanged(nameof(MapsSharedFolderLabel));
            OnPropertyChanged(nameof(AvizoSharedFolderLabel));
        }

        private void UpdateSettings(ConnectionType connectivity)
        {
            switch (connectivity)
            {
                case ConnectionType.Local:
                    this.MapsIpAddress = Environment.MachineName;
                    this.AvizoIpAddress = Environment.MachineName;
                    // The shared folder is taken from the current project's file system location
                    // each time Local is selected.
                    this.MapsSharedFolder = MapsServices.GetService<IApplicationService>().CurrentProject.FileSystemLocation;
                    break;

                case ConnectionType.Direct:
                    this.MapsIpAddress = Environment.MachineName;
                    // Clears a host left over from Local so that Direct does not start out
                    // pointing at this machine.
                    if (this.AvizoIpAddress == Environment.MachineName)
                    {
                        this.AvizoIpAddress = string.Empty;
                    }
                    break;

                case ConnectionType.NAT:
                    // Only the remote host is replaced, with the configured default support PC
                    // address. The local host keeps its value.
                    this.AvizoIpAddress = defaultSpcIp;
                    break;

                // Fields are left as they are, but the verify state is still recomputed below.
                case ConnectionType.None:
                    break;

                default:
                    throw new NotImplementedException(string.Format("No implementation for connectivity type {0}", connectivity));
            }

            RaiseCanVerifyConnectionChanged();
        }
        /// <summary>
        /// Queries four capabilities in a fixed order: maximum resolution, input type, combined CSV
        /// and default unit. It adds a label and value pair for each success and returns at the
        /// first failure, so the result is always a prefix of that sequence. The CSV query also
        /// needs a non-null value to count.
        /// </summary>
        private List<KeyValuePair<string, string>> GetA2DSupportedFeatures(IAvizo2DConnection connection, CancellationToken currentToken)
        {
            var supportedFeatures = new List<KeyValuePair<string, string>>();

            var resultMaxResolution = avizo2DConnectionService.GetMaxResolution(cancellationToken: currentToken,
                                                            avizo2DConnection: connection);

            if (resultMaxResolution.Status == CommandStatus.Success)
            {
                supportedFeatures.Add(new KeyValuePair<string, string>("Maximum resolution:", resultMaxResolution.ResultObject.ToString()));
            }
            else
            {
                return supportedFeatures;
            }

            ICommandResult<InputType?> resultSupportedInput = avizo2DConnectionService.GetSupportedInput(cancellationToken: currentToken,
                                                 avizo2DConnection: connection);

            if (resultSupportedInput.Status == CommandStatus.Success)
            {
                supportedFeatures.Add(new KeyValuePair<string, string>("Input type:", resultSupportedInput.ResultObject.ToString()));
            }
            else
            {
                return supportedFeatures;
            }

            ICommandResult<bool?> resultCombinedCSVSupported = avizo2DConnectionService.IsCombinedCSVSupported(cancellationToken: currentToken,
                                     avizo2DConnection: connection);

            if (resultCombinedCSVSupported.Status == CommandStatus.Success && resultCombinedCSVSupported.ResultObject.HasValue)
            {
                supportedFeatures.Add(new KeyValuePair<string, string>("Combined CSV file:", resultCombinedCSVSupported.ResultObject.Value ? "Enabled" : "Disabled"));
            }
            else
            {
                return supportedFeatures;
            }

            ICommandResult<Fei.Types.LinearUnit> resultUnit = avizo2DConnectionService.GetDefaultUnit(cancellationToken: currentToken, avizo2DConnection: connection);

            if (resultUnit.Status == CommandStatus.Success)
            {
                supportedFeatures.Add(new KeyValuePair<string, string>("Default unit:", resultUnit.ResultObject.Abbreviation));
            }
            else
            {
                return supportedFeatures;
            }

            return supportedFeatures;
        }

        private void ShowSupportedFeatures(string title, string msgConnection, List<KeyValuePair<string, string>> supportedFeatures)
        {
            var dialogViewModel = new SupportedFeaturesViewModel(msgConnection, supportedFeatures);
            // The feature view model is shown in a custom content dialog with a Cancel button and
            // right-aligned bottom content.
            var dialog = MapsServices.GetService<IDialogFactoryService>().CreateCustomContentDialog(title, dialogViewModel, alignContentInDialogBottom: HorizontalAlignment.Right, showCancelButton: true);

            dialogService.ShowCustomDialog(dialog);
        }
    }
}
