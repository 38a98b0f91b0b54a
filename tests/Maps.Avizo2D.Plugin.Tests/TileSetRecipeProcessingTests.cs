using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using Avizo2DStandIn;
using Maps.Avizo2D.Plugin.Configuration;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.RecipeProcessing;
using Maps.Avizo2D.Plugin.RecipeProcessing.Events;
using Maps.Avizo2D.Plugin.RecipeProcessing.JobEngines;
using Maps.Avizo2D.Plugin.RecipeProcessing.Jobs;
using Maps.Avizo2D.Plugin.Service;
using Maps.Avizo2D.Plugin.ViewModels;
using Maps.Common.PerseusBase;
using Maps.Common.Types;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Services.Layers.DataCache;
using Maps.Sdk.StandIn.Host;
using Fei.Types;
using Xunit;

namespace Maps.Avizo2D.Plugin.Tests
{
    /// <summary>Recipe processing of tile sets: the tile worker, the tile-set engine, acquisition-time processing and the edit panel.</summary>
    public class TileSetRecipeProcessingTests
    {
        /// <summary>
        /// Owner GUID for source tile layers, as opposed to ResultLayerPluginGuid, which the result
        /// layers carry.
        /// </summary>
        private static readonly Guid microscope = Microscope.MicroscopeDependencies.PluginIds[0];

        /// <summary>
        /// Builds a job for the given row that writes into the tiles folder under the shared
        /// folder, with single-input feature options and no cancellation. Without a recipe
        /// argument, it writes recipe.hxisp into the shared folder.
        /// </summary>
        private static TileRecipeProcessingJob TileJob(TestBench bench, Guid resultLayer, int row, string image, string recipe = null) =>
            new TileRecipeProcessingJob(image, recipe ?? bench.WriteRecipe(), "None", false, Path.Combine(bench.SharedFolder, "tiles"), resultLayer, false, 1,
                                        row, 0, 0, 0, LinearUnit.Micrometers, Avizo2DConstants.SingleInputFeatureOptions, CancellationToken.None);

        [Fact]
        public void WorkerProcessesATileAndImportsItsResult()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var worker = new TileRecipeProcessingJobWorker(bench.PluginService);
                var results = new List<string>();
                var processed = new ManualResetEventSlim();
                worker.RecipeResultReceived += (s, e) => results.Add(e.ResultPath);
                worker.TileRecipeProcessed += (s, e) => processed.Set();
                var layer = Guid.NewGuid();

                // An 8 by 8 dark tile with one 2 by 2 bright square at (1, 1).
                worker.EnqueueJobs(new[] { TileJob(bench, layer, 0, bench.WriteImage("in/tile.tif", 8, 8, (1, 1, 2))) });

                Assert.True(processed.Wait(TimeSpan.FromSeconds(20)));
                // The result is named after the input file plus .img1.tif inside the job's output
                // folder. The host sees start, acquisition of that file, then finish, all for row
                // 0.
                var result = Path.Combine(bench.SharedFolder, "tiles", "tile.tif.img1.tif");
                Assert.Equal(new[] { result }, results);
                Assert.Equal(new[] { "started 0,0", $"acquired 0,0,0 {result}", "finished 0,0" }, bench.Host.ImageData.TileEvents);
                Assert.True(bench.Host.ImageData.HasTileImage(layer, 0, 0, 0, 0, 0));
                worker.Dispose();
            }
        }

        [Fact]
        public void ATileJobIsRestoredWithItsFeatureOptions()
        {
            using (var bench = new TestBench())
            {
                // Round-trips the job through DataContractSerializer to check that FeatureOptions
                // and Row survive.
                var serializer = new DataContractSerializer(typeof(TileRecipeProcessingJob));
                var stream = new MemoryStream();
                serializer.WriteObject(stream, TileJob(bench, Guid.NewGuid(), 2, "tile.tif"));
                stream.Position = 0;
                var restored = (TileRecipeProcessingJob)serializer.ReadObject(stream);
                Assert.Equal((Avizo2DConstants.SingleInputFeatureOptions, 2), (restored.FeatureOptions, restored.Row));
            }
        }

        [Fact]
        public void WorkerWarnsWhenAvizo2DWritesNoResult()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                using (var worker = new TileRecipeProcessingJobWorker(bench.PluginService))
                {
                    var warnings = new List<RecipeProcessingJobWarningEventArgs>();
                    var processed = new ManualResetEventSlim();
                    worker.Warning += (s, e) => warnings.Add(e);
                    worker.TileRecipeProcessed += (s, e) => processed.Set();
                    // Text under a .tif name is not an image, so no result is written. The worker
                    // raises a NoResultImage warning and still reports the tile processed, but
                    // nothing is imported.
                    var notAnImage = Path.Combine(bench.SharedFolder, "tile.tif");
                    File.WriteAllText(notAnImage, "not an image");

                    worker.EnqueueJobs(new[] { TileJob(bench, Guid.NewGuid(), 0, notAnImage) });

                    Assert.True(processed.Wait(TimeSpan.FromSeconds(20)));
                    Assert.Equal(RecipeProcessingStatusType.NoResultImage, warnings.Single().Type);
                    Assert.DoesNotContain(bench.Host.ImageData.TileEvents, e => e.StartsWith("acquired"));
                }
            }
        }

        [Fact]
        public void DequeueJobsRemovesOnlyTheJobsOfOneLayer()
        {
            // A one-second recipe keeps row 0 running while DequeueJobs is called.
            using (var bench = new TestBench(new Avizo2DOptions { RecipeDuration = TimeSpan.FromSeconds(1) }))
            {
                bench.StartPlugin();
                using (var worker = new TileRecipeProcessingJobWorker(bench.PluginService))
                {
                    // Two signals are expected: the in-flight row 0 and layer B's row 1. Row 2 of
                    // layer A was still queued and gets dropped.
                    var processed = new CountdownEvent(2);
                    worker.TileRecipeProcessed += (s, e) => processed.Signal();
                    Guid layerA = Guid.NewGuid(), layerB = Guid.NewGuid();
                    var image = bench.WriteImage("in/tile.tif", 4, 4);
                    worker.EnqueueJobs(new[] { TileJob(bench, layerA, 0, image), TileJob(bench, layerB, 1, image), TileJob(bench, layerA, 2, image) });
                    Assert.True(SpinWait.SpinUntil(() => bench.Host.ImageData.TileEvents.Contains("started 0,0"), TimeSpan.FromSeconds(10)));

                    // By the time DequeueJobs returns, the running row 0 of layer A has already
                    // finished, as the next check shows.
                    worker.DequeueJobs(layerA);

                    Assert.Contains("finished 0,0", bench.Host.ImageData.TileEvents);
                    Assert.True(processed.Wait(TimeSpan.FromSeconds(20)));
                    Assert.Contains("finished 1,0", bench.Host.ImageData.TileEvents);
                    // Waits for the worker to go idle before checking that row 2 never started.
                    Assert.True(SpinWait.SpinUntil(() => !worker.IsBusy(), TimeSpan.FromSeconds(5)));
                    Assert.DoesNotContain("started 2,0", bench.Host.ImageData.TileEvents);
                }
            }
        }

        [Fact]
        public void TileSetEngineRefusesWhatItCannotProcess()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var engine = new TilesetRecipeProcessingJobEngine(bench.PluginService, bench.RecipeService);
                var errors = new List<string>();
                // Errors arrive wrapped, so the message is taken from the inner exception. The
                // list is locked because engine events fill it while the test polls its count.
                engine.Error += (s, e) => { lock (errors) errors.Add(e.GetException().InnerException.Message); };
                var image = bench.Host.Layers.Add(new ImageLayer("Image", 10, 10, 1e-6, "Grey"));
                var tiles = bench.Host.Layers.Add(new TileLayer("Tiles", microscope, 1, 1, 10, 10, 1e-6, "Grey"));

                // An image layer is refused as not a tile layer. Next, a tile layer with
                // multi-input options is refused because the connection does not offer that
                // feature.
                engine.Start(new TilesetRecipeProcessingJob(bench.PluginService, bench.WriteRecipe(), "None", false, image.Guid, 1, Avizo2DFeatureOptions.RecipeProcessingPostAcq_SingleInput));
                Assert.True(SpinWait.SpinUntil(() => errors.Count == 1, TimeSpan.FromSeconds(10)));
                engine.Start(new TilesetRecipeProcessingJob(bench.PluginService, bench.WriteRecipe(), "None", false, tiles.Guid, 1, Avizo2DFeatureOptions.RecipeProcessingPostAcq_MultiInput));
                Assert.True(SpinWait.SpinUntil(() => errors.Count == 2, TimeSpan.FromSeconds(10)));

                Assert.Equal(new[] { "Input layer is not a tile layer.", "Recipe processing functionality is not available for current connection." }, errors);
                // After refusing both jobs, the engine is left stopped.
                Assert.Equal(JobState.Stopped, engine.State);
            }
        }

        [Fact]
        public void ResultLayerIsLockedUntilUnlockedAndItsWaitEnds()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var service = (RecipeProcessingService)bench.RecipeService;
                Guid processed = Guid.NewGuid(), acquired = Guid.NewGuid();

                // Subscribing to progress locks the layer, and the wait stays pending until
                // UnlockRecipeLayer is called.
                var unsubscribe = service.SubscribeToRecipeProcessingProgress(processed, CancellationToken.None, null);
                var waiting = service.WaitRecipeProcessingEndingAsync(processed, CancellationToken.None);
                Assert.True(bench.Host.LayerLocks[processed].IsLocked);
                // 200 ms is only a short window showing that the wait does not end on its own.
                Assert.False(waiting.Wait(200));

                service.UnlockRecipeLayer(processed);
                Assert.True(waiting.Wait(TimeSpan.FromSeconds(5)));
                Assert.False(bench.Host.LayerLocks[processed].IsLocked);
                unsubscribe();

                // A layer locked with false stays locked through UnlockRecipeLayer.
                service.LockRecipeLayer(acquired, false);
                service.UnlockRecipeLayer(acquired);
                Assert.True(bench.Host.LayerLocks[acquired].IsLocked);

                // A cancelled wait ends though the layer stays locked
                var cancel = new CancellationTokenSource();
                waiting = service.WaitRecipeProcessingEndingAsync(acquired, cancel.Token);
                Assert.False(waiting.Wait(200));
                cancel.Cancel();
                Assert.True(waiting.Wait(TimeSpan.FromSeconds(5)));
            }
        }

        [Fact]
        public void AcquisitionImportsAResultPerAcquiredTileOfALayerWithARecipe()
        {
            using (var bench = new TestBench(new Avizo2DOptions { RecipeDuration = TimeSpan.FromMilliseconds(200) }))
            {
                bench.StartPlugin();
                // Per-layer plug-in parameters. Only the layer given a recipe path and a result
                // layer is expected to have its acquired tiles processed.
                var cache = new TileLayerDataCache<Avizo2DLayerParameters>(PluginGuidHolder.Guid, bench.Host);
                var withRecipe = bench.Host.Layers.Add(new TileLayer("With recipe", microscope, 2, 2, 10, 10, 1e-6, "Grey"));
                var without = bench.Host.Layers.Add(new TileLayer("Without", microscope, 2, 2, 10, 10, 1e-6, "Grey"));
                var result = bench.Host.Layers.Add(new TileLayer("Result", Avizo2DConstants.ResultLayerPluginGuid, 2, 2, 10, 10, 1e-6) { PixelFormat = new LayerPixelFormat(16) });
                var parameters = cache.GetOrCreateParameters(withRecipe);
                parameters.RecipeFilePath = bench.WriteRecipe();
                parameters.ResultLayerGuid = result.Guid;

                // The layer without a recipe is acquired on its own first and yields no result.
                bench.Host.AcquisitionJobs.Start(new AcquisitionJob(without.Guid));
                bench.Host.ImageData.RaiseTileAcquired(without.Guid, 0, 0, 0, bench.WriteImage("without.tif", 10, 10));
                bench.Host.AcquisitionJobs.Complete();
                bench.Host.AcquisitionJobs.Start(new AcquisitionJob(withRecipe.Guid));
                var expected = new List<string>();
                // Each tile is raised on both layers, but results come only from the layer with a
                // recipe. There is one result per tile, in acquisition order, named after the
                // input plus .img1.tif in the result layer's tiles location.
                foreach (var (row, column) in new[] { (0, 0), (0, 1), (1, 0), (1, 1) })
                {
                    var image = bench.WriteImage($"tile{row}{column}.tif", 10, 10, (row, column, 3));
                    bench.Host.ImageData.RaiseTileAcquired(withRecipe.Guid, row, column, 0, image);
                    bench.Host.ImageData.RaiseTileAcquired(without.Guid, row, column, 0, image);
                    expected.Add($"acquired {row},{column},0 {Path.Combine(bench.Host.Layers.GetTilesLocation(result), $"tile{row}{column}.tif.img1.tif")}");
                }

                bench.Host.AcquisitionJobs.Complete();

                // The result layer's lock is released once processing for the acquisition is done,
                // which is the cue to check results.
                Assert.True(SpinWait.SpinUntil(() => !bench.Host.LayerLocks[result.Guid].IsLocked, TimeSpan.FromSeconds(20)));
                Assert.Equal(expected, bench.Host.ImageData.TileEvents.Where(e => e.StartsWith("acquired")));
                // Reads the histogram maximum of the result layer's single channel.
                Assert.Equal(255, bench.Host.Histogram.MaxPixelIntensities[result.ChannelDefinitions.Single().Guid]);
            }
        }

        [Fact]
        public void AFailingTileStopsThatLayersQueueAndTellsTheUserAndTheWorkerGoesOn()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var service = (RecipeProcessingService)bench.RecipeService;
                var result = bench.Host.Layers.Add(new TileLayer("Result", Avizo2DConstants.ResultLayerPluginGuid, 2, 1, 10, 10, 1e-6));
                var image = bench.WriteImage("tile.tif", 4, 4);
                // This recipe lies outside the shared folder, so the jobs for rows 0 and 1 fail.
                // Row 2 uses a recipe inside the shared folder.
                var outside = Path.Combine(bench.FolderPath, "recipe.hxisp");
                File.WriteAllText(outside, "recipe");
                // Locked with true beforehand. The later assertion shows the failure releases the
                // lock, unlike the false case in the locking test.
                service.LockRecipeLayer(result.Guid, true);

                service.QueueTileRecipeProcessingJob(TileJob(bench, result.Guid, 0, image, outside));
                service.QueueTileRecipeProcessingJob(TileJob(bench, result.Guid, 1, image, outside));
                service.QueueTileRecipeProcessingJob(TileJob(bench, Guid.NewGuid(), 2, image));

                // Polls for up to 20 s until no recipe job is running.
                Assert.True(SpinWait.SpinUntil(() => !service.VerifyRecipeProcessingJobsRunning(), TimeSpan.FromSeconds(20)));
                // Row 0 fails and ends, and row 1 of the same layer is never started. The other
                // layer's row 2 runs next, and a single error message names the image.
                Assert.Equal(new[] { "started 0,0", "finished 0,0", "started 2,0" }, bench.Host.ImageData.TileEvents.Take(3));
                Assert.Contains("finished 2,0", bench.Host.ImageData.TileEvents);
                Assert.DoesNotContain("started 1,0", bench.Host.ImageData.TileEvents);
                Assert.False(bench.Host.LayerLocks[result.Guid].IsLocked);
                Assert.StartsWith($"Error during recipe processing with Amira-Avizo2D: Could not perform tile recipe processing for '{image}'.", bench.Host.Dialogs.Messages.Single());
            }
        }

        [Fact]
        public void AFailingAcquisitionTileUnlocksTheResultLayer()
        {
            using (var bench = new TestBench())
            {
                bench.StartPlugin();
                var source = bench.Host.Layers.Add(new TileLayer("Source", microscope, 1, 1, 10, 10, 1e-6, "Grey"));
                var result = bench.Host.Layers.Add(new TileLayer("Result", Avizo2DConstants.ResultLayerPluginGuid, 1, 1, 10, 10, 1e-6));
                // A recipe outside the shared folder makes this tile fail. The result layer must
                // be unlocked even though the acquisition job is never completed.
                var parameters = new TileLayerDataCache<Avizo2DLayerParameters>(PluginGuidHolder.Guid, bench.Host).GetOrCreateParameters(source);
                parameters.RecipeFilePath = Path.Combine(bench.FolderPath, "recipe.hxisp");
                parameters.ResultLayerGuid = result.Guid;
                File.WriteAllText(parameters.RecipeFilePath, "recipe");

                bench.Host.AcquisitionJobs.Start(new AcquisitionJob(source.Guid));
                bench.Host.ImageData.RaiseTileAcquired(source.Guid, 0, 0, 0, bench.WriteImage("tile.tif", 10, 10));
                Assert.True(SpinWait.SpinUntil(() => !bench.Host.LayerLocks[result.Guid].IsLocked, TimeSpan.FromSeconds(20)));
            }
        }

        [Fact]
        public void EditPanelRulesOnRecipeAndResolution()
        {
            // The limit quoted later, 22500, equals 150 × 150, taken from this MaxResolution.
            using (var bench = new TestBench(new Avizo2DOptions { MaxResolution = 150 }))
            {
                bench.StartPlugin();
                var tiles = bench.Host.Layers.Add(new TileLayer("Tiles", microscope, 2, 2, 100, 100, 1e-6, "Grey"));
                bench.Host.Selection.CurrentLayer = tiles;
                var panel = new TileSetRecipeProcessControlViewModel(bench.Configuration, new TileLayerDataCache<Avizo2DLayerParameters>(PluginGuidHolder.Guid, bench.Host), bench.PluginService);

                // The rules are checked in turn: a missing file, a wrong extension and a file
                // outside the shared folder are each rejected. An upper-case extension and the
                // default name are both accepted.
                panel.RecipeFilePath = Path.Combine(bench.SharedFolder, "missing.hxisp");
                Assert.Equal("The specified file does not exist.", panel[nameof(panel.RecipeFilePath)]);
                panel.RecipeFilePath = bench.WriteRecipe("recipe.txt");
                Assert.Equal("The specified path must be a HXISP file.", panel[nameof(panel.RecipeFilePath)]);
                // The path is set before the file exists, yet the shared-folder error is expected,
                // so the indexer evaluates the path when it is read.
                panel.RecipeFilePath = Path.Combine(bench.FolderPath, "recipe.hxisp");
                File.WriteAllText(panel.RecipeFilePath, "recipe");
                Assert.Equal("The specified path must be defined from shared folder. See Amira-Avizo2D settings.", panel[nameof(panel.RecipeFilePath)]);
                panel.RecipeFilePath = bench.WriteRecipe("RECIPE.HXISP");
                Assert.Null(panel[nameof(panel.RecipeFilePath)]);
                panel.RecipeFilePath = bench.WriteRecipe();
                Assert.Null(panel[nameof(panel.RecipeFilePath)]);

                Assert.False(panel.ResolutionOk);
                Assert.Equal("Tile set with resolution over 22500 pixels cannot be processed by Amira-Avizo2D.", panel[nameof(panel.ResolutionOk)]);
                // Raising MaxResolution on the plug-in connection makes ResolutionOk true without
                // touching the panel.
                bench.PluginService.Connection.InstanceSettings.MaxResolution = 40000;
                Assert.True(panel.ResolutionOk);
            }
        }

        /// <summary>
        /// Minimal acquisition job that names one tile layer, handed to the host's acquisition
        /// queue.
        /// </summary>
        private sealed class AcquisitionJob : ITileLayerJob, IAcquisitionJob
        {
            public AcquisitionJob(Guid tileLayerGuid)
            {
                TileLayerGuid = tileLayerGuid;
            }

            public Guid TileLayerGuid { get; }
            public string DisplayName { get; set; }
            public Guid PluginGuid => Guid.Empty;
            public JobState JobState { get; set; }
            public double Progress { get; set; }
            public bool CanBeStarted => true;
            public string ErrorMessage => null;
        }
    }
}
