/*
 * Static helper that runs one tile recipe job through the Avizo2D connection service and then
 * checks the files it produced. TryRunRecipeProcessing gets the connection service from the
 * locator and cancels the shared CancellationConnection. It then hands ProcessTileRecipe a
 * callback that takes a listen port and writes an instruction file. That file is built by filling
 * one of five embedded templates with paths converted for the shared folder. After a successful
 * command, the output directory is checked for TIFF results named after the sanitized input file
 * name, and GetImageResultPath picks the highest-numbered result from the same naming scheme. The
 * templates are read once, when the class is first initialized.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Maps.Avizo.Common.Helpers;
using Maps.Avizo.Common.Locator;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Maps.Avizo2D.Plugin.Interoperability.Connection.Interfaces;
using Maps.Avizo2D.Plugin.RecipeProcessing.Interfaces;
using Maps.Avizo2D.Plugin.Service.Interfaces;
using Maps.Avizo2D.Plugin.Settings.Interfaces;
using Maps.Plugins.Interfaces;

namespace Maps.Avizo2D.Plugin.RecipeProcessing
{
    public static class RecipeProcessingHelper
    {
        #region Constants

        /// <summary>
        /// Group 1 captures the digits after "img" in names ending "imgN.tif" or "imgN.color.tif",
        /// so "a.img12.color.tif" yields "12".
        /// </summary>
        private const string imgNumberRegex = "img([0-9]+)(\\.color)?\\.tif$";
        /// <summary>
        /// Matches colour results ("imgN.color.tif"), while the grayscale pattern below needs
        /// ".tif" right after the digits and so never matches a colour name.
        /// </summary>
        private const string colorFilesRegex = ".*?img[0-9]+\\.color\\.tif";
        private const string grayscaleFilesRegex = ".*?img[0-9]+\\.tif";
        /// <summary>
        /// Used as a fallback status message and passed to every shared-folder conversion as its
        /// error text.
        /// </summary>
        private const string cannotBePerformedMessage = "Recipe processing cannot be performed.";

        private static readonly string resource20211TemplateSingleInputName =
            @"Maps.Avizo2D.Plugin.RecipeProcessing.Template.20211-TemplateSingleInput.a2d";
        /// <summary>
        /// Each template is loaded during type initialization, so a resource name that matches no
        /// embedded resource makes the StreamReader constructor throw and leaves the whole class
        /// unusable.
        /// </summary>
        private static readonly string content20211SingleInputA2DTemplate = ReadTemplate(resource20211TemplateSingleInputName);

        private static readonly string resource20211TemplateSingleInputWithoutMeasureName =
            @"Maps.Avizo2D.Plugin.RecipeProcessing.Template.20211-TemplateSingleInputWithoutMeasure.a2d";
        private static readonly string content20211SingleInputA2DTemplateWithoutMeasure =
            ReadTemplate(resource20211TemplateSingleInputWithoutMeasureName);

        private static readonly string resource20211TemplateMultiInputName =
            @"Maps.Avizo2D.Plugin.RecipeProcessing.Template.20211-TemplateMultiInput.a2d";
        private static readonly string content20211MultiInputA2DTemplate = ReadTemplate(resource20211TemplateMultiInputName);

        private static readonly string resource20211TemplateMultiInputWithoutCombinedMeasureName =
            @"Maps.Avizo2D.Plugin.RecipeProcessing.Template.20211-TemplateMultiInputWithoutCombinedMeasure.a2d";
        private static readonly string content20211MultiInputA2DTemplateWithoutCombinedMeasure =
            ReadTemplate(resource20211TemplateMultiInputWithoutCombinedMeasureName);

        private static readonly string resource20211TemplateMultiInputWithoutMeasureName =
            @"Maps.Avizo2D.Plugin.RecipeProcessing.Template.20211-TemplateMultiInputWithoutMeasure.a2d";
        private static readonly string content20211MultiInputA2DTemplateWithoutMeasure =
            ReadTemplate(resource20211TemplateMultiInputWithoutMeasureName);

        /// <summary>
        /// Matches each run of characters other than letters, digits, '.', '_', '+', '@' and '-',
        /// and each run becomes a single "-" in ConvertToSupportedFileName.
        /// </summary>
        private static readonly Regex validCharacterRegex = new("[^a-zA-Z0-9\\._+@-]+");

        #endregion

        #region Helper functions

        /// <summary>
        /// Reads an embedded resource of this assembly as text and disposes both the stream and the
        /// reader.
        /// </summary>
        private static string ReadTemplate(string resourceTemplate)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceTemplate))
            {
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Gets the path of the output result image.
        /// Returns the combined grayscale image path if the result is combined, otherwise returns
        /// the grayscale image path with the biggest image number.
        /// </summary>
        /// <param name="outputDirectory">The path of the output directory.</param>
        /// <param name="inputImageFilePath">The input image path.</param>
        /// <returns>The image path.</returns>
        public static string GetImageResultPath(string outputDirectory, string inputImageFilePath)
        {
            // The file list is read once and sorted by image number, highest first, and names
            // whose number can't be parsed sort last as -1. For img2.tif, img10.tif and
            // img10.color.tif, the two img10 files come first.
            IOrderedEnumerable<string> sameFileNames = Directory.GetFiles(outputDirectory,
                    $"{ConvertToSupportedFileName(inputImageFilePath)}.img*.tif").
                OrderByDescending(s => int.TryParse(Regex.Match(s, imgNumberRegex, RegexOptions.IgnoreCase).Groups[1].Value, out var number) ? number : -1);

            // The highest image number as text, or an empty string when no file matched, because a
            // failed match yields an empty group value.
            var maxNumber =
                Regex.Match(sameFileNames.FirstOrDefault() ?? string.Empty, imgNumberRegex,
                        RegexOptions.IgnoreCase)?.
                    Groups[1]?.
                    Value ??
                string.Empty;

            // Picks the colour file whose number is the highest one. SingleOrDefault throws if
            // more than one name has that ending.
            var combinedColoredFilePath = sameFileNames
                .Where(s => Regex.IsMatch(s, colorFilesRegex, RegexOptions.IgnoreCase))
                .SingleOrDefault(s => s.EndsWith("img" + maxNumber + ".color.tif", StringComparison.OrdinalIgnoreCase));

            // Without a colour file for the top number, the first grayscale name in descending
            // order wins, and the result is null when there is none. With img3.tif and
            // img2.color.tif, the top number is 3, no img3.color.tif exists, so img3.tif is
            // returned.
            return string.IsNullOrWhiteSpace(combinedColoredFilePath) ?
                sameFileNames.FirstOrDefault(s => Regex.IsMatch(s, grayscaleFilesRegex, RegexOptions.IgnoreCase)) :
                combinedColoredFilePath;
        }

        /// <summary>
        /// Tries to execute the recipe processing job.
        /// When the processing is successful, returns an empty string and sets the status type to success.
        /// </summary>
        /// <param name="job">The image processing job.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="statusMessage">Out, the message indicating the status of the processing.
        /// Null when the processing is successful.</param>
        /// <param name="statusType">Out, the status type.</param>
        /// <returns>True if success, else otherwise.</returns>
        public static bool TryRunRecipeProcessing(IImageRecipeProcessingJob job,
            CancellationToken cancellationToken,
            out string statusMessage, out RecipeProcessingStatusType statusType)
        {
            IAvizo2DConnectionService avizo2DConnectionService;
            var isSucceeded = false;

            // Defaults mean success, and every failure path below overwrites both outputs.
            statusMessage = null;
            statusType = RecipeProcessingStatusType.Success;
            try
            {
                avizo2DConnectionService = FactoryLocator.Current.GetService<IAvizo2DConnectionService>();
                // A service that is not ready ends the attempt with CommunicationFail before
                // anything is written or sent.
                if (!avizo2DConnectionService.IsReady)
                {
                    statusType = RecipeProcessingStatusType.CommunicationFail;
                    statusMessage = "Could not communicate with Amira-Avizo2D application.";

                    return isSucceeded;
                }

                // Cancels whatever is using the shared CancellationConnection before this job
                // calls GetToken. The same Cancel is registered on the caller's token below, so
                // cancelling the job also cancels the connection call.
                CancellationConnection.Cancel();

                ICommandResult<bool?> commandResult;
                // The registration is disposed once ProcessTileRecipe returns, so a later
                // cancellation of the caller's token no longer touches the shared connection.
                using (cancellationToken.Register(CancellationConnection.Cancel))
                {
                    // The callback receives the listen port and returns the instruction file's
                    // path converted for the shared folder.
                    commandResult = avizo2DConnectionService.ProcessTileRecipe(
                        listenPort => GenerateA2DFile(avizo2DConnectionService.Connection.ConnectionSettings,
                            job, listenPort), CancellationConnection.GetToken());
                }

                // A cancellation by the caller counts as a communication failure even if the
                // command reported success. isSucceeded becomes true even when verification
                // reports DirectoryNotFound or NoResultImage, so callers must also read
                // statusType.
                if (!cancellationToken.IsCancellationRequested && commandResult.Status == CommandStatus.Success)
                {
                    VerifyAndManageRecipeResult(job, out statusMessage, out statusType);
                    isSucceeded = true;
                }
                else
                {
                    statusType = RecipeProcessingStatusType.CommunicationFail;
                    // Prefers the command's own error text and falls back to the generic message.
                    statusMessage = commandResult.ErrorMessage ?? cannotBePerformedMessage;
                }
            }
            catch (Exception e)
            {
                // Any exception that reaches here, including a failed locator lookup, is reported
                // as UnknownError with the exception's message.
                statusType = RecipeProcessingStatusType.UnknownError;
                statusMessage = e.Message;
                isSucceeded = false;
            }

            return isSucceeded;
        }

        /// <summary>
        /// Puts the reference channel at key 0 and shifts channels below it up by one, while
        /// channels above keep their number. With reference 2 and channels 0, 1, 2 and 3, the keys
        /// are 1, 2, 0 and 3. Nothing is added once the count reaches the number of channel
        /// definitions, and Dictionary.Add throws on a repeated key.
        /// </summary>
        public static void AddImageToOrderedImagePaths(Dictionary<int, string> imagePathDict,
            IMultiChannelVisibleLayer channelLayer, int referenceChannel,
            int channel, string fullImagePath)
        {
            if (imagePathDict.Count >= channelLayer.ChannelDefinitions.Count)
            {
                return;
            }

            var dictKey = referenceChannel == channel ? 0 :
                referenceChannel < channel ? channel : channel + 1;
            imagePathDict.Add(dictKey, fullImagePath);
        }

        private static string GenerateA2DFile(IAvizo2DConnectionSettings avizo2DSettings, IImageRecipeProcessingJob job,
            int listenPort)
        {
            // The instruction file is named after the raw input file name plus
            // Avizo2DConstants.FileExtension and is placed in the output directory, which is
            // created if missing.
            var outputFilePath = Path.Combine(job.OutputDirectory, Path.GetFileName(job.ImageFilePath) + Avizo2DConstants.FileExtension);
            Directory.CreateDirectory(job.OutputDirectory);
            // Single-input flags are tested first, so a job carrying both flag sets uses the
            // single-input template. A job with neither throws InvalidOperationException.
            var content =
                (job.FeatureOptions & Avizo2DConstants.SingleInputFeatureOptions) != 0 ? GenerateA2DFileForSingleInput(avizo2DSettings, job, listenPort) :
                (job.FeatureOptions & Avizo2DConstants.MultipleInputFeatureOptions) != 0 ? GenerateA2DFileForMultipleInputs(avizo2DSettings, job, listenPort) :
                throw new InvalidOperationException("Cannot generate an .a2d file, recipe processing feature is not supported by Amira-Avizo2D and Maps.");

            File.WriteAllText(outputFilePath, content);

            // The returned path is converted for the shared folder.
            return AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, outputFilePath,
                cannotBePerformedMessage,
                avizo2DSettings.Connectivity == ConnectionType.Local);
        }

        /// <summary>
        /// The argument order must match the placeholders of the embedded template: image, pixel
        /// size, recipe, measure name (only when a measure is given), output directory, host and
        /// listen port. Any literal brace in a template must be doubled, because string.Format
        /// reads single braces as placeholders.
        /// </summary>
        private static string GenerateA2DFileForSingleInput(IAvizo2DConnectionSettings avizo2DSettings, IImageRecipeProcessingJob job,
            int listenPort)
        {
            var correctedImageFilePath =
                GetCorrectedImageFilePath(job.ImageFilePath, avizo2DSettings);

            var correctedRecipeFilePath =
                GetCorrectedRecipeFilePath(job.RecipeFilePath, avizo2DSettings);

            var isLocal = avizo2DSettings.Connectivity == ConnectionType.Local;

            // Check if measure is specified
            if (string.IsNullOrWhiteSpace(job.MeasureName) || job.MeasureName.Equals(Avizo2DConstants.NoneMeasureGroup))
            {
                return string.Format(content20211SingleInputA2DTemplateWithoutMeasure,
                    correctedImageFilePath,
                    job.PixelSize.ToString(CultureInfo.InvariantCulture),
                    correctedRecipeFilePath,
                    AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, job.OutputDirectory,
                        cannotBePerformedMessage,
                        isLocal),
                    avizo2DSettings.MapsHost, listenPort);
            }

            return string.Format(content20211SingleInputA2DTemplate,
                correctedImageFilePath,
                job.PixelSize.ToString(CultureInfo.InvariantCulture),
                correctedRecipeFilePath,
                job.MeasureName,
                AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, job.OutputDirectory,
                    cannotBePerformedMessage,
                    isLocal),
                avizo2DSettings.MapsHost, listenPort);
        }

        /// <summary>
        /// Chooses among three templates. It uses the no-measure template when no measure is named,
        /// the combined template when the job has the combined-measure flag, and otherwise the
        /// per-image measure template. Only the combined template gets the extra combined measure
        /// file argument, placed after the measure name.
        /// </summary>
        private static string GenerateA2DFileForMultipleInputs(IAvizo2DConnectionSettings avizo2DSettings, IImageRecipeProcessingJob job,
            int listenPort)
        {
            var correctedImageFilePathList = GetCorrectedImageFilePathList(job.ImageFilePathList, avizo2DSettings);

            var correctedRecipeFilePath =
                GetCorrectedRecipeFilePath(job.RecipeFilePath, avizo2DSettings);

            var isLocal = avizo2DSettings.Connectivity == ConnectionType.Local;

            // Check if measure is specified
            if (string.IsNullOrWhiteSpace(job.MeasureName) || job.MeasureName.Equals(Avizo2DConstants.NoneMeasureGroup))
            {
                return string.Format(content20211MultiInputA2DTemplateWithoutMeasure,
                    correctedImageFilePathList,
                    job.PixelSize.ToString(CultureInfo.InvariantCulture),
                    correctedRecipeFilePath,
                    AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, job.OutputDirectory,
                        cannotBePerformedMessage,
                        isLocal),
                    avizo2DSettings.MapsHost, listenPort);
            }

            if ((job.FeatureOptions & Avizo2DConstants.CombinedMeasureFeatureOptions) != 0)
            {
                return string.Format(content20211MultiInputA2DTemplate,
                    correctedImageFilePathList,
                    job.PixelSize.ToString(CultureInfo.InvariantCulture),
                    correctedRecipeFilePath,
                    job.MeasureName,
                    job != null ? GetOrCreateCombinedMeasureFile(job.CombinedMeasureFilePath, avizo2DSettings) : string.Empty,
                    AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, job.OutputDirectory,
                        cannotBePerformedMessage,
                        isLocal),
                    avizo2DSettings.MapsHost, listenPort);
            }

            return string.Format(content20211MultiInputA2DTemplateWithoutCombinedMeasure,
                correctedImageFilePathList,
                job.PixelSize.ToString(CultureInfo.InvariantCulture),
                correctedRecipeFilePath,
                job.MeasureName,
                AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, job.OutputDirectory,
                    cannotBePerformedMessage,
                    isLocal),
                avizo2DSettings.MapsHost, listenPort);
        }

        /// <summary>
        /// Joins the converted paths with a quote-comma-quote separator, so A and B become A","B,
        /// and the outer quotes must come from the template.
        /// </summary>
        private static string GetCorrectedImageFilePathList(IList<string> imageFilePathList, IAvizo2DConnectionSettings avizo2DSettings)
        {
            return string.Join("\",\"",
                imageFilePathList.Select(x => GetCorrectedImageFilePath(x, avizo2DSettings)));
        }

        /// <summary>
        /// Creates an empty file when none exists, closing its handle at once, so the path can be
        /// converted. The path goes through the image-path conversion, so a failure gives the
        /// project-folder message.
        /// </summary>
        private static string GetOrCreateCombinedMeasureFile(string combinedMeasureFilePath, IAvizo2DConnectionSettings avizo2DSetting)
        {
            if (!File.Exists(combinedMeasureFilePath))
            {
                File.Create(combinedMeasureFilePath).Close();
            }

            return GetCorrectedImageFilePath(combinedMeasureFilePath, avizo2DSetting);
        }

        /// <summary>
        /// Converts a path for the shared folder and rethrows a conversion
        /// InvalidOperationException with a message naming MapsHostSharedPath, keeping the original
        /// as the inner exception.
        /// </summary>
        private static string GetCorrectedImageFilePath(string jobImageFilePath,
            IAvizo2DConnectionSettings avizo2DSettings)
        {
            try
            {
                return AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, jobImageFilePath,
                    cannotBePerformedMessage,
                    avizo2DSettings.Connectivity == ConnectionType.Local);
            }
            catch (InvalidOperationException e)
            {
                throw new InvalidOperationException("This Maps Project is not in a shared folder that Amira-Avizo2D software can access." +
                                                    Environment.NewLine +
                                                    $"Make sure your Maps project is located somewhere in {avizo2DSettings.MapsHostSharedPath}.",
                    e);
            }
        }

        /// <summary>
        /// Same conversion for the recipe file, with a recipe-specific message.
        /// </summary>
        private static string GetCorrectedRecipeFilePath(string recipeFilePath,
            IAvizo2DConnectionSettings avizo2DSettings)
        {
            try
            {
                return AvizoAppHelper.ConvertForAvizoSharedFolder(avizo2DSettings, recipeFilePath,
                    cannotBePerformedMessage,
                    avizo2DSettings.Connectivity == ConnectionType.Local);
            }
            catch (InvalidOperationException e)
            {
                throw new InvalidOperationException("The selected recipe is not in a shared folder that Amira-Avizo2D software can access." +
                                                    Environment.NewLine +
                                                    $"Make sure the recipe chosen is located somewhere in {avizo2DSettings.MapsHostSharedPath}.",
                    e);
            }
        }

        /// <summary>
        /// Keeps only the file name and sanitizes it, so "C:\data\tile 01 (a).tif" becomes
        /// "tile-01-a-.tif". Result lookup and verification both use this, so they look for the
        /// same prefix.
        /// </summary>
        public static string ConvertToSupportedFileName(string filePath)
        {
            return validCharacterRegex.Replace(Path.GetFileName(filePath), "-");
        }

        /// <summary>
        /// Checks only that the output directory exists and holds at least one "&lt;sanitized
        /// name&gt;.img*.tif" file. Files are not opened, and Success is left in place when one is
        /// found.
        /// </summary>
        private static void VerifyAndManageRecipeResult(IImageRecipeProcessingJob imageRecipeProcessingJob,
            out string statusMessage, out RecipeProcessingStatusType statusType)
        {
            statusMessage = null;
            statusType = RecipeProcessingStatusType.Success;
            if (!Directory.Exists(imageRecipeProcessingJob.OutputDirectory))
            {
                statusType = RecipeProcessingStatusType.DirectoryNotFound;
                statusMessage = "Output directory of tile recipe processing does not exist."
                                + Environment.NewLine + "Something went wrong during tile recipe processing in Amira-Avizo2D application.";
                return;
            }

            if (Directory.GetFiles(imageRecipeProcessingJob.OutputDirectory,
                            $"{ConvertToSupportedFileName(imageRecipeProcessingJob.ImageFilePath)}.img*.tif")
                        .Length ==
                    0)
            {
                statusType = RecipeProcessingStatusType.NoResultImage;
                statusMessage = $"There is no recipe tile result for '{imageRecipeProcessingJob.ImageFilePath}'."
                                + Environment.NewLine + "Something went wrong during tile recipe processing in Amira-Avizo2D application.";
            }
        }

        #endregion
    }
}
