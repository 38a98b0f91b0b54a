using System;
using Maps.Avizo2D.Plugin.Interoperability;
using Maps.Avizo2D.Plugin.Interoperability.Connection;
using Fei.Types;
using Xunit;

namespace Maps.Avizo2D.Plugin.Tests
{
    /// <summary>The rules the connection rests on: Amira-Avizo2D's replies read into results, and its version rules.</summary>
    public class CommandResultTests : IDisposable
    {
        private readonly TestFolder folder = new TestFolder();

        public CommandResultTests()
        {
            // Only the construction of the host matters here, so the instance is discarded.
            _ = new Maps.Sdk.StandIn.Host.MapsHost(folder.Path);
        }

        public void Dispose() => folder.Dispose();

        [Fact]
        public void RepliesAreConvertedOrRefused()
        {
            var version = new VersionResult { ResultMessage = "2021.1" };
            Assert.Equal(CommandStatus.Success, version.Status);
            Assert.Equal(new Version(2021, 1), version.ResultObject);
            // A reply holding two versions is refused as a whole rather than read up to the first
            // one.
            Assert.Equal(CommandStatus.Fail, new VersionResult { ResultMessage = "2021.1 and 2022.1" }.Status);

            Assert.Equal(3, new IntResult { ResultMessage = "3" }.ResultObject);
            Assert.Equal(CommandStatus.Fail, new IntResult { ResultMessage = "three" }.Status);

            // Surrounding whitespace does not stop a match: "um" with a newline reads as
            // micrometres, and "multiple " with a trailing space reads as Multiple below.
            Assert.Same(LinearUnit.Micrometers, new LinearUnitResult { ResultMessage = "um\n" }.ResultObject);
            Assert.Equal(CommandStatus.Fail, new LinearUnitResult { ResultMessage = "furlong" }.Status);

            Assert.Equal(InputType.Multiple, new InputTypeResult { ResultMessage = "multiple " }.ResultObject);
            Assert.Equal(CommandStatus.Fail, new InputTypeResult { ResultMessage = "Both" }.Status);

            // Only "1" and "0" are booleans; any other word, such as "maybe", fails.
            Assert.True(new BoolResult { ResultMessage = "1" }.ResultObject);
            Assert.False(new BoolResult { ResultMessage = "0" }.ResultObject);
            Assert.Equal(CommandStatus.Fail, new BoolResult { ResultMessage = "maybe" }.Status);
        }

        [Fact]
        public void MeasureGroupsAreReadFromATclList()
        {
            // Braces group Tcl list elements that contain spaces, so three groups come out of this
            // reply, not five words. They are returned sorted: Standard, Custom, Basic becomes
            // Basic, Custom, Standard.
            var groups = new MeasureListResult { ResultMessage = "{Standard Shape Analysis} Custom {Basic Analysis}\n" };
            Assert.Equal(CommandStatus.Success, groups.Status);
            Assert.Equal(new[] { "Basic Analysis", "Custom", "Standard Shape Analysis" }, groups.ResultObject);

            // "-1" is Amira-Avizo2D's failure reply and gives a Fail status with a null list.
            var failed = new MeasureListResult { ResultMessage = "-1" };
            Assert.Equal(CommandStatus.Fail, failed.Status);
            Assert.Null(failed.ResultObject);
        }

        [Fact]
        public void RecipeEndIsTheOkOfTheScriptSent()
        {
            // The expected path carries a backslash before its space, while the reply names the
            // same file with a plain space. The two still match, so the escape is removed before
            // comparing.
            var done = new RecipeProcessingResult { ExpectedFileExchanged = "/share/my\\ tile.tif.a2d" };
            done.ResultMessage = "OK /share/my tile.tif.a2d";
            Assert.Equal(CommandStatus.Success, done.Status);
            Assert.True(done.ResultObject);

            // An OK for another script still parses, but its result is false: the run that ended
            // is not the one that was sent.
            var other = new RecipeProcessingResult { ExpectedFileExchanged = "/share/a.a2d" };
            other.ResultMessage = "OK /share/b.a2d";
            Assert.False(other.ResultObject);

            // An OK with no path after it cannot be matched to any script and counts as a failure.
            var garbled = new RecipeProcessingResult { ExpectedFileExchanged = "/share/a.a2d" };
            garbled.ResultMessage = "OK";
            Assert.Equal(CommandStatus.Fail, garbled.Status);
        }

        [Fact]
        public void VersionsAreComparedWithTheSignOfTheRule()
        {
            // Each rule is an operator, a space and a version. For 2021.1, "> 2021.1" is false
            // while ">= 2021.1" is true, and a rule with no operator throws.
            var version = new Version(2021, 1);
            Assert.True("= 2021.1".Supports(version));
            Assert.False("> 2021.1".Supports(version));
            Assert.True(">= 2021.1".Supports(version));
            Assert.True("< 2022.1".Supports(version));
            Assert.True("<= 2021.1".Supports(version));
            Assert.False("<= 2020.2".Supports(version));
            // The 2021.1 analyzer rule accepts the later 2023.2 and refuses the earlier 2020.2, so
            // it works as a lower bound.
            Assert.True(Avizo2DVersions.A2DAnalyzer20211.Supports(new Version(2023, 2)));
            Assert.False(Avizo2DVersions.A2DAnalyzer20211.Supports(new Version(2020, 2)));
            Assert.Throws<ArgumentException>(() => "2021.1".Supports(version));
            Assert.Throws<ArgumentException>(() => "version two".GetVersion());
        }

        [Fact]
        public void CommonFeatureOptionsAreThoseOfBoth()
        {
            // The common options are the flags set on both sides. MultiInput is expected but not
            // offered, so it drops out, leaving SingleInput and CombinedCSV.
            var offered = Avizo2DConstants.SingleInputFeatureOptions | Avizo2DFeatureOptions.RecipeProcessingImgLayer_CombinedCSV;
            var expected = Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput | Avizo2DFeatureOptions.RecipeProcessingImgLayer_MultiInput | Avizo2DFeatureOptions.RecipeProcessingImgLayer_CombinedCSV;
            Assert.Equal(Avizo2DFeatureOptions.RecipeProcessingImgLayer_SingleInput | Avizo2DFeatureOptions.RecipeProcessingImgLayer_CombinedCSV,
                         offered.GetCommonFeatureOptions(expected));
        }
    }
}
