using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Avizo.Common.Helpers;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.RecipeProcessing;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Avizo2D.Plugin.Service.Helpers;
using Maps.Avizo2D.Plugin.ViewModels;
using Maps.Plugins.ViewModels;
using Maps.Sdk.StandIn.Host;
using Fei.Types;
using Xunit;

namespace Maps.Avizo2D.Plugin.Tests
{
    /// <summary>Recipe processing of a layer: the context menu, the options dialog, Amira-Avizo2D's run and the measure layers.</summary>
    public class LayerRecipeProcessingTests
    {
        /// <summary>
        /// Builds a single-input job that writes to "out" under the shared folder. The 0.5 is the
        /// pixel size the first test finds in the script, and the options are those for a single
        /// input.
        /// </summary>
        private static TileRecipeProcessingJob SingleInputJob(TestBench bench, string image, string recipe, string measure = "Standard Shape Analysis") =>
            new TileRecipeProcessingJob(image, recipe, measure, true, Path.Combine(bench.SharedFolder, "out"), Guid.NewGuid(), false, 0.5,
                                        0, 0, 0, 0, LinearUnit.Micrometers, Avizo2DConstants.SingleInputFeatureOptions, CancellationToken.None);

        [Fact]
        public void Avizo2DRunsTheScriptWrittenForASingleInput()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var image = bench.WriteImage("in/tile 1.tif", 16, 16, (2, 2, 4), (10, 9, 3));
                var job = SingleInputJob(bench, image, bench.WriteRecipe());

                // A true return with a null message and Success status means the script was
                // answered and a result image was found.
                Assert.True(RecipeProcessingHelper.TryRunRecipeProcessing(job, CancellationToken.None, out var message, out var status));

                Assert.Null(message);
                Assert.Equal(RecipeProcessingStatusType.Success, status);
                // The script keeps the image's file name, space included, plus ".a2d". The result
                // files have the space turned into a dash: "tile 1.tif" gives
                // "tile-1.tif.img1.tif".
                var script = File.ReadAllText(Path.Combine(job.OutputDirectory, "tile 1.tif.a2d"));
                Assert.Contains("set measureGroup \"Standard Shape Analysis\"", script);
                Assert.Contains("set pixelSize 0.5", script);
                Assert.Equal(Path.Combine(job.OutputDirectory, "tile-1.tif.img1.tif"), RecipeProcessingHelper.GetImageResultPath(job.OutputDirectory, image));
                Assert.Equal(3, File.ReadAllLines(Path.Combine(job.OutputDirectory, "tile-1.tif.img1.csv")).Length);

                // The highest image number wins, and its colour image over its grayscale one
                foreach (var name in new[] { "tile-1.tif.img9.tif", "tile-1.tif.img10.tif", "tile-1.tif.img10.color.tif", "tile-1.tif.img1.color.tif" })
                {
                    // Copies of the first result under higher numbers and as colour images, for
                    // the pick the comment above describes.
                    File.Copy(Path.Combine(job.OutputDirectory, "tile-1.tif.img1.tif"), Path.Combine(job.OutputDirectory, name));
                }
                // img10 beats img9, so the numbers are compared as numbers; as text, "img9" would
                // sort last. Among the img10 files, the colour one wins.
                Assert.Equal(Path.Combine(job.OutputDirectory, "tile-1.tif.img10.color.tif"), RecipeProcessingHelper.GetImageResultPath(job.OutputDirectory, image));
            }
        }

        [Fact]
        public void Avizo2DRunsTheScriptWrittenForMultipleInputsWithACombinedMeasure()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                // Two inputs with a combined measure file use the constructor that takes an array
                // of images and the combined CSV path.
                var inputs = new[] { bench.WriteImage("in/a.tif", 8, 8, (0, 0, 3)), bench.WriteImage("in/b.tif", 8, 8, (0, 0, 3), (5, 5, 2)) };
                var combined = Path.Combine(bench.SharedFolder, "out", "CombinedMeasure.csv");
                var job = new TileRecipeProcessingJob(inputs, bench.WriteRecipe(), "Basic Analysis", false, Path.Combine(bench.SharedFolder, "out"), Guid.NewGuid(), false, 1,
                    0, 0, 0, 0, combined, LinearUnit.Micrometers, Avizo2DConstants.MultipleInputFeatureOptions | Avizo2DConstants.CombinedMeasureFeatureOptions, CancellationToken.None);

                Assert.True(RecipeProcessingHelper.TryRunRecipeProcessing(job, CancellationToken.None, out var message, out _));

                Assert.Null(message);
                // The script is named after the first input and lists both inputs as a bracketed
                // list of quoted paths. The result image is looked up from the first input's name
                // too.
                Assert.Contains("[\"" + inputs[0] + "\",\"" + inputs[1] + "\"]", File.ReadAllText(Path.Combine(job.OutputDirectory, "a.tif.a2d")));
                Assert.EndsWith("a.tif.img1.tif", RecipeProcessingHelper.GetImageResultPath(job.OutputDirectory, job.ImageFilePath));
                Assert.Equal(3, File.ReadAllLines(combined).Length);
            }
        }

        [Fact]
        public void RecipeOutsideTheSharedFolderAndMissingResultAreReported()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var image = bench.WriteImage("in/tile.tif", 4, 4);
                // The recipe lies in the bench folder but outside the shared folder, so the run is
                // refused before anything is sent. The refusal is reported as CommunicationFail.
                var outside = Path.Combine(bench.FolderPath, "recipe.hxisp");
                File.WriteAllText(outside, "recipe");

                Assert.False(RecipeProcessingHelper.TryRunRecipeProcessing(SingleInputJob(bench, image, outside), CancellationToken.None, out var failure, out var failureType));
                Assert.Contains("The selected recipe is not in a shared folder that Amira-Avizo2D software can access.", failure);
                Assert.Equal(RecipeProcessingStatusType.CommunicationFail, failureType);

                // A text file named .tif still gets a reply, so the run returns true. The missing
                // result shows only in the NoResultImage status and its message.
                var notAnImage = Path.Combine(bench.SharedFolder, "in", "text.tif");
                File.WriteAllText(notAnImage, "not an image");
                Assert.True(RecipeProcessingHelper.TryRunRecipeProcessing(SingleInputJob(bench, notAnImage, bench.WriteRecipe()), CancellationToken.None, out var message, out var status));
                Assert.Equal(RecipeProcessingStatusType.NoResultImage, status);
                Assert.StartsWith($"There is no recipe tile result for '{notAnImage}'.", message);
            }
        }

        [Fact]
        public void ImageJobIsQueuedWithThePixelSizeInAvizo2DUnitAndAUniqueOutputPath()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var layer = bench.Host.Layers.Add(new ImageLayer("Image", 100, 80, 2e-6, "Grey"));

                bench.RecipeService.QueueImageRecipeProcessingJobAsync(layer, bench.WriteRecipe("grains.hxisp"), "None", false).Wait();
                var first = (ImageRecipeProcessingJob)bench.Host.ProcessingJobs.Queued.Single();
                // Writing the first job's exported image takes the name
                // "stitched-layer-grains.tif". The second job then receives "-1" before the
                // extension instead of overwriting it.
                File.WriteAllText(first.ImageFilePath, "exported");
                bench.RecipeService.QueueImageRecipeProcessingJobAsync(layer, bench.WriteRecipe("grains.hxisp"), "None", false).Wait();
                var second = (ImageRecipeProcessingJob)bench.Host.ProcessingJobs.Queued.Last();

                Assert.Equal(2.0, first.PixelSize, 6);
                Assert.Equal("stitched-layer-grains.tif", Path.GetFileName(first.ImageFilePath));
                Assert.Equal("stitched-layer-grains-1.tif", Path.GetFileName(second.ImageFilePath));
                Assert.Equal(Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput, first.FeatureOptions);
                Assert.Equal(layer.Guid, first.LayerGuid);
            }
        }

        [Fact]
        public void MeasureFileBecomesAnnotationLayersLargestFirstUpToAoiNbMax()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                // With AoiNbMax at 2, the three rows, with areas 4, 100 and 25, keep the two
                // largest, labels 2 and 3, in that order, named "Shape " plus the label. The img9
                // file holds only a header and is ignored, because img10 is the higher number.
                bench.Configuration.AoiNbMax = 2;
                var layer = bench.Host.Layers.Add(new ImageLayer("Result", 100, 100, 1e-6, "Grey"));
                var job = new ImageRecipeProcessingJob(bench.PluginService, bench.WriteRecipe(), bench.SharedFolder, layer.Guid,
                    Path.Combine(bench.SharedFolder, "image.tif"), 1, "Standard Shape Analysis", true, Avizo2DConstants.SingleInputFeatureOptions);
                File.WriteAllText(Path.Combine(bench.SharedFolder, "image.tif.img9.csv"), "Label;Area");
                File.WriteAllLines(Path.Combine(bench.SharedFolder, "image.tif.img10.csv"), new[]
                {
                    "Label;Area;BoundingBoxXMin;BoundingBoxYMin;BoundingBoxXMax;BoundingBoxYMax",
                    "1;4;0;0;1;1", "2;100;10;10;19;19", "3;25;50;50;54;54"
                });

                // The job's pixel size is 1, so shape 2's first outline point sits at -40 µm. This
                // matches its BoundingBoxXMin of 10, less half the layer's 100-pixel width.
                var result = bench.RecipeService.CreateMeasureLayersAsync(layer.Guid, job, null, LinearUnit.Micrometers, CancellationToken.None).Result;

                Assert.True(result.Item1);
                var group = bench.Host.Layers.GetChildren(layer).Single();
                Assert.Equal("Standard Shape Analysis", group.DisplayName);
                var shapes = bench.Host.Layers.GetChildren(group).Cast<AnnotationLayer>().ToList();
                Assert.Equal(new[] { "Shape 2", "Shape 3" }, shapes.Select(s => s.DisplayName));
                Assert.All(shapes, s => Assert.Equal(PluginGuidHolder.Guid, s.PluginGuid));
                Assert.Equal(-40.0, shapes[0].Outline[0].X.GetValue(LinearUnit.Micrometers), 6);

                // An already cancelled token makes the call report failure instead of throwing, as
                // does an unknown layer Guid, whose message is checked in the next assert.
                Assert.False(bench.RecipeService.CreateMeasureLayersAsync(layer.Guid, job, null, LinearUnit.Micrometers, new CancellationToken(true)).Result.Item1);
                Assert.StartsWith("Could not create measure layers", bench.RecipeService.CreateMeasureLayersAsync(Guid.NewGuid(), job, null, LinearUnit.Micrometers, CancellationToken.None).Result.Item2);
            }
        }

        [Fact]
        public void OptionsDialogQueuesTheChosenRecipeMeasureAndAoiFlag()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                bench.Host.Selection.CurrentLayer = bench.Host.Layers.Add(new ImageLayer("Image", 10, 10, 1e-6, "Grey"));
                // The counter records each raise of the OK command's CanExecuteChanged: one for
                // the valid recipe, one for the refused path. The refused path also leaves OK
                // disabled.
                var dialog = new Avizo2DRecipeProcessingOptionsViewModel(bench.RecipeService, bench.Host.Selection, bench.PluginService, bench.Configuration);

                var okChanges = 0;
                dialog.OkCommand.CanExecuteChanged += (s, e) => okChanges++;
                dialog.RecipeFilePath = bench.WriteRecipe();
                Assert.Throws<ValidationException>(() => dialog.RecipeFilePath = Path.Combine(bench.SharedFolder, "missing.hxisp"));
                Assert.False(dialog.OkCommand.CanExecute(null));
                Assert.Equal(2, okChanges);
                dialog.RecipeFilePath = bench.WriteRecipe();
                dialog.SelectedMeasure = "Standard Shape Analysis";
                dialog.VisualizeAOI = true;
                // OK queues the job asynchronously, so the test polls the host's queue for up to
                // ten seconds.
                dialog.OkCommand.Execute(null);

                Assert.True(SpinWait.SpinUntil(() => bench.Host.ProcessingJobs.Queued.Any(), TimeSpan.FromSeconds(10)));
                var job = (ImageRecipeProcessingJob)bench.Host.ProcessingJobs.Queued.Single();
                Assert.Equal((dialog.RecipeFilePath, "Standard Shape Analysis", true), (job.RecipeFilePath, job.MeasureName, job.VisualizeAOI));
            }
        }

        [Fact]
        public void OptionsDialogReloadsTheMeasureListAndACancelledReloadEndsTheLoading()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                bench.Host.Selection.CurrentLayer = bench.Host.Layers.Add(new ImageLayer("Image", 10, 10, 1e-6, "Grey"));
                var dialog = new Avizo2DRecipeProcessingOptionsViewModel(bench.RecipeService, bench.Host.Selection, bench.PluginService, bench.Configuration);
                var instance = bench.PluginService.Connection.InstanceSettings;
                instance.MeasuresList = new[] { "None" };

                dialog.ReloadMeasureListCommand.Execute(null);
                Assert.True(SpinWait.SpinUntil(() => !Avizo2DConnectionServiceHelpers.IsLoadingMeasures, TimeSpan.FromSeconds(10)));
                Assert.Equal(new[] { "None", "Basic Analysis", "Standard Shape Analysis" }, instance.MeasuresList);

                // Settings applied as the reload starts cancel it
                EventHandler cancel = (s, e) => CancellationConnection.Cancel();
                // The handler cancels the connection as soon as the loading flag changes, which is
                // the moment the reload starts. It is removed right after Execute so later tests
                // are unaffected. The cancelled reload leaves the list as it was, clears the
                // loading flag, and lets the command run again.
                Avizo2DConnectionServiceHelpers.IsLoadingMeasuresChanged += cancel;
                instance.MeasuresList = new[] { "None" };
                dialog.ReloadMeasureListCommand.Execute(null);
                Avizo2DConnectionServiceHelpers.IsLoadingMeasuresChanged -= cancel;
                Assert.True(SpinWait.SpinUntil(() => !Avizo2DConnectionServiceHelpers.IsLoadingMeasures, TimeSpan.FromSeconds(10)));
                Assert.Equal(new[] { "None" }, instance.MeasuresList);
                Assert.True(dialog.ReloadMeasureListCommand.CanExecute(null));
            }
        }

        [Fact]
        public void ContextMenuRefusesAnImageLargerThanAvizo2DAcceptsAndOpensTheDialogOtherwise()
        {
            using (var bench = new TestBench(new Avizo2DStandIn.Avizo2DOptions { MaxResolution = 100 }))
            {
                bench.StartPlugin();
                var menu = new Avizo2DLayerContextMenuViewModel(bench.RecipeService, bench.Host.Selection, bench.Host.Dialogs, new DispatcherService(), bench.PluginService, bench.Configuration);
                bench.Host.Selection.CurrentLayer = bench.Host.Layers.Add(new ImageLayer("Large", 101, 100, 1e-6, "Grey"));

                Assert.True(menu.RecipeProcessingCommand.CanExecute(null));
                menu.RecipeProcessingCommand.Execute(null);
                Assert.StartsWith("Image too large", bench.Host.Dialogs.Messages.Single());
                Assert.Empty(bench.Host.Dialogs.CustomDialogs);

                bench.Host.Selection.CurrentLayer = bench.Host.Layers.Add(new ImageLayer("Small", 100, 100, 1e-6, "Grey"));
                menu.RecipeProcessingCommand.Execute(null);
                Assert.IsType<Avizo2DRecipeProcessingOptionsViewModel>(bench.Host.Dialogs.CustomDialogs.Single());
            }
        }
    }
}
