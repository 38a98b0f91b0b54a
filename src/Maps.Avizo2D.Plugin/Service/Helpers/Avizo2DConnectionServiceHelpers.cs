/*
 * Keeps the connection's instance settings in step with what the connected application reports.
 * UpdateConnectionSettingsValidity runs synchronously and does nothing while recipe jobs run. It
 * clears feature options when the settings are incomplete or the readiness check fails. Otherwise,
 * for a supported version, it loads measures, maximum resolution, default unit and input features.
 * ReloadMeasureListAsync refreshes only the measure list on a worker thread, guarded by a static
 * flag whose changes raise IsLoadingMeasuresChanged. Both draw their tokens from the shared
 * CancellationConnection.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fei.Types;
using Maps.Avizo.Common.Helpers;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Extensions;
using Maps.Avizo2D.Plugin.Service.Interfaces;

namespace Maps.Avizo2D.Plugin.Service.Helpers
{
    public static class Avizo2DConnectionServiceHelpers
    {
        /// <summary>
        /// A static flag shared by every caller in the process.
        /// </summary>
        private static bool isLoadingMeasures;

        public static event EventHandler IsLoadingMeasuresChanged;

        public static bool IsLoadingMeasures
        {
            get => isLoadingMeasures;
            private set
            {
                // The event is raised only on an actual change, so setting the same value again is
                // silent.
                if (isLoadingMeasures != value)
                {
                    isLoadingMeasures = value;
                    OnIsLoadingMeasuresChanged();
                }
            }
        }

        /// <summary>
        /// Callers can't await this method, so the IsLoadingMeasures flag and its event are how
        /// they learn when a reload ends.
        /// </summary>
        public static async void ReloadMeasureListAsync(this IAvizo2DConnectionService avizo2DConnectionService)
        {
            var token = CancellationConnection.GetToken();
            // A call made while a reload is running returns at once rather than queueing another
            // load.
            if (IsLoadingMeasures)
            {
                return;
            }

            IsLoadingMeasures = true;

            IList<string> ReloadData() =>
                avizo2DConnectionService.
                    GetRecipeMeasureList(token).
                    ToMeasureListFormat();

            try
            {
                // The measure list is replaced only after the load completes, so readers see
                // either the old list or the new one.
                avizo2DConnectionService.Connection.InstanceSettings.MeasuresList =
                    await Task.Run(ReloadData, token);
            }
            catch (OperationCanceledException)
            {
                // Cancelled before it started (settings updated or processing cancelled): the list stays as it was
            }
            finally
            {
                // The flag is reset in finally, so a failed load still allows later reloads.
                IsLoadingMeasures = false;
            }
        }

        public static void UpdateConnectionSettingsValidity()
        {
            // Skipped while jobs run, because the Cancel below acts on the same
            // CancellationConnection that running recipe jobs take their token from.
            if (FactoryLocator.Current.GetService<IRecipeProcessingService>().VerifyRecipeProcessingJobsRunning())
            {
                return;
            }

            var avizo2DConnectionService = FactoryLocator.Current.GetService<IAvizo2DConnectionService>();
            // Incomplete settings disable every feature without contacting the application.
            if (!avizo2DConnectionService.Connection.ConnectionSettings.IsConfigured())
            {
                avizo2DConnectionService.Connection.InstanceSettings.FeatureOptions = Avizo2DFeatureOptions.None;
                return;
            }

            // Stops any operation still holding the shared token, such as a measure reload, before
            // the checks below take a token.
            CancellationConnection.Cancel();
            var ready = avizo2DConnectionService.IsConnectionReady(CancellationConnection.GetToken());
            // A failed command and a null or false result both count as not ready.
            if (ready.Status != CommandStatus.Success ||
                ready.ResultObject != true)
            {
                avizo2DConnectionService.Connection.InstanceSettings.FeatureOptions = Avizo2DFeatureOptions.None;
                return;
            }

            // We are connected
            var version = avizo2DConnectionService.GetVersion(CancellationConnection.GetToken());
            // For an unsupported version nothing below runs, so feature options and the other
            // instance settings keep their previous values.
            if (Avizo2DVersions.A2DAnalyzer20211.Supports(version.ResultObject))
            {
                avizo2DConnectionService.Connection.InstanceSettings.MeasuresList =
                    avizo2DConnectionService.
                        GetRecipeMeasureList(CancellationConnection.GetToken()).
                        ToMeasureListFormat();

                var maxResolution = avizo2DConnectionService.GetMaxResolution(CancellationConnection.GetToken());
                // The reported value is squared, so 4096 becomes 16,777,216, and a null result
                // keeps the previous maximum.
                if (maxResolution.ResultObject.HasValue)
                {
                    avizo2DConnectionService.Connection.InstanceSettings.MaxResolution =
                        Math.Pow(maxResolution.ResultObject.Value, 2);
                }

                avizo2DConnectionService.Connection.InstanceSettings.DefaultUnit =
                    avizo2DConnectionService.GetDefaultUnit(CancellationConnection.GetToken()).ResultObject;

                // Any answer other than Multiple, including a missing one, gives single-input
                // options.
                avizo2DConnectionService.Connection.InstanceSettings.FeatureOptions =
                    avizo2DConnectionService.GetSupportedInput(CancellationConnection.GetToken()).ResultObject switch
                    {
                        InputType.Multiple => Avizo2DConstants.MultipleInputFeatureOptions,
                        _ => Avizo2DConstants.SingleInputFeatureOptions
                    };

                var isCombinedCSVSupported =
                    avizo2DConnectionService.IsCombinedCSVSupported(CancellationConnection.GetToken());

                var inputAvizo2DInstanceSettings = avizo2DConnectionService.Connection.InstanceSettings;
                // The combined-measure flag is ORed onto the options set just above, and a null or
                // false answer adds nothing.
                inputAvizo2DInstanceSettings.FeatureOptions =
                    (isCombinedCSVSupported.ResultObject.HasValue && isCombinedCSVSupported.ResultObject.Value
                        ? Avizo2DConstants.CombinedMeasureFeatureOptions
                        : 0) | inputAvizo2DInstanceSettings.FeatureOptions;
            }
        }

        private static void OnIsLoadingMeasuresChanged()
        {
            // A static event, so the sender is null.
            IsLoadingMeasuresChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
