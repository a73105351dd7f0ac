/*
 * Tests the image analysis manager by running it on the stub host, with tails of 10% black and 10%
 * white. xUnit builds a new instance for each test, so the constructor registers new services in
 * the static registry each time and builds a new manager. Each test writes one-row TIFF tiles into
 * its own temporary folder, which is also the project folder, and drives the layers and the
 * project manager. It then checks the calculators it finds through GetAnalyzers, their histogram
 * ranges, the guids announced by AnalyzersChanged and the channel intensities that Auto CB
 * applies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

using BitMiracle.LibTiff.Classic;
using Maps.Common.ImageAnalysis;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.AnalysisManager;
using Rendario.Applications.Perseus.Project;
using Xunit;

namespace Rendario.Applications.Perseus.AnalysisManager.Tests
{
    /// <summary>
    /// Drives the manager through the host stand-in's operations, as the example does. The
    /// histogram settings cut 10% black and 10% white tails.
    /// </summary>
    public class ImageAnalysisManagerTests : IDisposable
    {
        /// <summary>
        /// Each instance gets a new temporary folder, and Dispose deletes it along with the tiles
        /// written there.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly ProjectManager projectManager = new ProjectManager();
        private readonly ImageAnalysisManager manager;
        /// <summary>
        /// Holds the guid of each AnalyzersChanged event, in the order they were raised.
        /// </summary>
        private readonly List<Guid> announced = new List<Guid>();

        /// <summary>
        /// MapsServices is static, so these registrations replace the ones the previous test made,
        /// and every test starts with an empty HistogramService.
        /// </summary>
        public ImageAnalysisManagerTests()
        {
            MapsServices.Register<ILoggingService>(new ConsoleLoggingService());
            MapsServices.Register<IConfigurationService>(new ConfigurationService(new HistogramSettings(10, 10)));
            MapsServices.Register<IHistogramService>(new HistogramService());
            MapsServices.Register<IProjectService>(projectManager);
            manager = new ImageAnalysisManager(new PerseusApplication(projectManager));
            manager.AnalyzersChanged += (sender, e) => announced.Add(e.Guid);
        }

        public void Dispose()
        {
            manager.Dispose();
            Directory.Delete(folder, true);
        }

        [Fact]
        public void OpeningAProjectCreatesACalculatorPerChannelAndDisposesThePreviousOnes()
        {
            var layer = NewLayer(channels: 2);
            var nested = NewLayer();
            projectManager.OpenProject(new PerseusProject(folder, new LayerGroup(layer, new LayerGroup(nested))));

            var channels = layer.ChannelDefinitions.Concat(nested.ChannelDefinitions).ToList();
            Assert.All(channels, channel => Assert.Equal(channel.Guid, Calculator(channel).ChannelGuid));
            Assert.Equal(channels.Select(channel => channel.Guid), announced);

            var previous = Calculator(channels[0]);
            var raised = 0;
            previous.HistogramChanged += (sender, e) => raised++;
            var next = NewLayer();
            projectManager.OpenProject(new PerseusProject(folder, new LayerGroup(next)));

            // Once the next project is open, none of the old channels may keep an analyzer. The
            // nested channel's guid must also appear among the announcements made after the first
            // three.
            Assert.All(channels, channel => Assert.Empty(manager.GetAnalyzers(channel.Guid)));
            Calculator(next.ChannelDefinitions[0]);
            Assert.Contains(channels[2].Guid, announced.Skip(3));
            Assert.Equal(next.ChannelDefinitions[0].Guid, announced.Last());
            // A disposed calculator raises no HistogramChanged, so a Reset that raises nothing
            // shows that the old calculator was disposed.
            previous.Reset();
            Assert.Equal(0, raised);
        }

        [Fact]
        public void AddingAndRemovingLayersCreatesAndRemovesTheirCalculators()
        {
            // Open with no layers gives a project whose single group is empty and whose
            // CurrentLayer is null.
            var group = (LayerGroup)Open().LayerGroups.Single();
            var layer = NewLayer();
            var nested = NewLayer();
            var nestedGroup = new LayerGroup(nested);

            projectManager.AddLayer(group, layer);
            projectManager.AddLayer(group, nestedGroup);
            // Calculator uses Single, so these calls check that exactly one calculator exists. The
            // second one proves that the layer inside an added group was found.
            Calculator(layer.ChannelDefinitions[0]);
            Calculator(nested.ChannelDefinitions[0]);

            projectManager.RemoveLayer(group, layer);
            projectManager.RemoveLayer(group, nestedGroup);
            // After the layer is removed, a new channel on it must not get a calculator, so the
            // manager no longer follows that layer's channels.
            layer.ChannelDefinitions.Add(new ChannelDefinition("after removal"));
            Assert.Empty(manager.GetAnalyzers(layer));
            Assert.Empty(manager.GetAnalyzers(nested));
        }

        [Fact]
        public void OnlyTilesOfTheReferencePlaneAndLastTimeFrameReachTheCalculator()
        {
            var layer = NewLayer();
            // With ReferencePlane 1 and TimeFrames 2, only tiles of plane 1 and time frame 1 may
            // count.
            layer.ReferencePlane = 1;
            layer.TimeFrames = 2;
            Open(layer);
            var channel = layer.ChannelDefinitions[0];

            layer.SetTileImage(0, 1, 0, 0, 0, WriteTile("other-plane.tif", 16, 1, 2));
            layer.SetTileImage(1, 0, 0, 1, 0, WriteTile("other-frame.tif", 16, 3, 4));
            // An empty histogram gives 0 as its minimum and MaxPixelIntensity, 65535 by default,
            // as its maximum, so this range shows that neither tile was counted.
            Assert.Equal((0, UInt16.MaxValue), Range(channel));

            layer.SetTileImage(1, 1, 0, 0, 0, WriteTile("tile.tif", 16, 100, 200));
            Assert.Equal((100, 200), Range(channel));
        }

        [Fact]
        public void AMovedTileTakesItsCountsAlong()
        {
            var layer = NewLayer();
            Open(layer);
            var channel = layer.ChannelDefinitions[0];

            layer.SetTileImage(0, 0, 0, 0, 0, WriteTile("first.tif", 16, 100));
            // The 100 moves to column 1, and the second tile then replaces it there. The range is
            // (50, 50) only if the counts moved with the tile. If they stayed at column 0, the
            // range would be (50, 100).
            layer.MoveTile(0, 0, 0, 0, 1, 0);
            layer.SetTileImage(0, 0, 0, 1, 0, WriteTile("second.tif", 16, 50));

            Assert.Equal((50, 50), Range(channel));
        }

        [Fact]
        public void AResizeIsOneBatchAndAResetClearsTheHistogram()
        {
            var layer = NewLayer();
            Open(layer);
            var channel = layer.ChannelDefinitions[0];
            layer.SetTileImage(0, 0, 0, 0, 0, WriteTile("kept.tif", 16, 100));
            layer.SetTileImage(0, 0, 0, 1, 0, WriteTile("dropped.tif", 16, 200));
            var events = new List<string>();
            Calculator(channel).HistogramChanged += (sender, e) => events.Add(e.Reason.ToString());
            layer.Resized += (sender, e) => events.Add("resized");

            // Only one histogram event may come, and only after Resized. The test's Resized
            // handler was subscribed after the manager's, so the event must be held back until the
            // Resized handlers have run.
            layer.Resize(1, 1);
            Assert.Equal(new[] { "resized", nameof(HistogramChangeReason.TileSetResized) }, events);
            // Column 1, holding the pixel of 200, lies outside a 1 by 1 layer, so only the 100
            // remains.
            Assert.Equal((100, 100), Range(channel));

            layer.Reset();
            Assert.Equal((0, UInt16.MaxValue), Range(channel));
        }

        [Fact]
        public void ChannelsAddedReplacedAndRemovedGetAndLoseCalculators()
        {
            var layer = NewLayer();
            Open(layer);
            var first = layer.ChannelDefinitions[0];
            var added = new ChannelDefinition("added");

            layer.ChannelDefinitions.Add(added);
            var calculator = Calculator(added);

            // After Move the list is [added, first], so the assignment below replaces the first
            // channel and not the added one.
            layer.ChannelDefinitions.Move(1, 0);
            Assert.Same(calculator, Calculator(added));

            var replacement = new ChannelDefinition("replacement");
            layer.ChannelDefinitions[1] = replacement;
            Assert.Empty(manager.GetAnalyzers(first.Guid));
            Calculator(replacement);

            layer.ChannelDefinitions.Remove(added);
            Assert.Empty(manager.GetAnalyzers(added.Guid));

            // ObservableCollection reports Clear as a Reset, and the manager is expected to refuse
            // it. The exception comes out of Clear through ChannelsChanged.
            Assert.Throws<NotSupportedException>(() => layer.ChannelDefinitions.Clear());
        }

        [Fact]
        public void AutoCBSetsAndAppliesTheTailsOfTheCurrentLayerOnly()
        {
            var layer = NewLayer();
            var other = NewLayer();
            var eightBit = NewLayer(bits: 8);
            var project = Open(layer, other, eightBit);
            layer.AutoCBCorrection = other.AutoCBCorrection = eightBit.AutoCBCorrection = true;
            var channel = layer.ChannelDefinitions[0];
            var applied = 0;
            channel.ChangesApplied += (sender, e) => applied++;

            // With ten pixels and 10% tails, the minimum needs more than one pixel at or below it,
            // giving 10, and the maximum needs more than one pixel at or above it, giving 80. Each
            // is applied once.
            var ramp = WriteTile("ramp.tif", 16, 0, 10, 20, 30, 40, 50, 60, 70, 80, 90);
            layer.SetTileImage(0, 0, 0, 0, 0, ramp);
            Assert.Equal((10, 80, 1), (channel.UserMinPixelIntensity, channel.UserMaxPixelIntensity, applied));

            other.SetTileImage(0, 0, 0, 0, 0, ramp);
            // The other layer is not the current layer, so its channel keeps the default of 0.
            Assert.Equal(0, other.ChannelDefinitions[0].UserMaxPixelIntensity);

            // With AutoCBCorrection off, the bright tile changes neither the range nor the count
            // of ChangesApplied.
            layer.AutoCBCorrection = false;
            var bright = WriteTile("bright.tif", 16, 1000);
            layer.SetTileImage(0, 0, 0, 1, 0, bright);
            Assert.Equal((10, 80, 1), (channel.UserMinPixelIntensity, channel.UserMaxPixelIntensity, applied));

            project.CurrentLayer = eightBit;
            eightBit.SetTileImage(0, 0, 0, 0, 0, bright);
            // The pixel of 1000 gives 255 only if the 8-bit layer's histogram tops out at 255.
            // Then the pixel is counted at 255, and both ends land there.
            Assert.Equal(byte.MaxValue, eightBit.ChannelDefinitions[0].UserMaxPixelIntensity);
        }

        [Fact]
        public void GetAnalyzersFindsTheCalculatorsByLayerGuidAndExactType()
        {
            var layer = NewLayer(channels: 2);
            Open(layer);
            var calculators = layer.ChannelDefinitions.Select(Calculator).ToList();
            var guid = layer.ChannelDefinitions[0].Guid;

            // Calculators are kept under channel guids and matched by exact type, so an interface
            // type, or the layer's own guid, finds nothing.
            Assert.Equal(calculators, manager.GetAnalyzers(layer));
            Assert.Equal(calculators, manager.GetAnalyzers(layer, typeof(TileSetHistogramCalculator)));
            Assert.Empty(manager.GetAnalyzers(layer, typeof(ITileSetImageAnalyzer)));
            Assert.Equal(calculators.Take(1), manager.GetAnalyzers(guid, typeof(TileSetHistogramCalculator)));
            Assert.Empty(manager.GetAnalyzers(guid, typeof(IImageAnalyzer)));
            Assert.Empty(manager.GetAnalyzers(layer.Guid));
        }

        [Fact]
        public void DisposeDisposesTheCalculatorsAndStopsFollowingTheProject()
        {
            var layer = NewLayer();
            var group = (LayerGroup)Open(layer).LayerGroups.Single();
            var calculator = Calculator(layer.ChannelDefinitions[0]);
            var raised = 0;
            calculator.HistogramChanged += (sender, e) => raised++;

            // After Dispose, the layer, project and channel events must reach no calculator and
            // announce nothing.
            manager.Dispose();
            announced.Clear();
            calculator.Reset();
            layer.SetTileImage(0, 0, 0, 0, 0, WriteTile("after.tif", 16, 100));
            // Reset emptied the histogram, so a minimum of 0 shows that the new tile of 100 was
            // not counted. Had it been counted, the minimum would be 100.
            Assert.Equal(0, calculator.Histogram.GetPixelMin(0));
            projectManager.AddLayer(group, NewLayer());
            projectManager.RemoveLayer(group, layer);
            projectManager.OpenProject(new PerseusProject(folder, new LayerGroup(NewLayer())));

            Assert.Equal(0, raised);
            Assert.Empty(announced);
        }

        [Fact]
        public void AFailingTileChangeIsLoggedAsAnErrorAndChangesNothing()
        {
            var layer = NewLayer();
            Open(layer);
            var channel = layer.ChannelDefinitions[0];
            layer.SetTileImage(0, 0, 0, 0, 0, WriteTile("tile.tif", 16, 100));
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                // The first change names a file that does not exist, and the second names channel
                // 5, which the one-channel layer lacks.
                layer.SetTileImage(0, 0, 0, 0, 0, "missing.tif");
                layer.SetTileImage(0, 0, 5, 0, 0, WriteTile("no-channel.tif", 16, 200));
            }
            finally
            {
                Console.SetOut(console);
            }

            // ConsoleLoggingService writes with Console.WriteLine, so moving Console.Out to a
            // StringWriter captures its lines. The finally block puts the console back even if a
            // change throws.
            Assert.Equal(2, Regex.Matches(log.ToString(), @"ERROR \[Plugin\] Exception in TileLayer_TileImageChanged").Count);
            // Neither failure may touch the tile already counted.
            Assert.Equal((100, 100), Range(channel));
        }

        private static TileLayer NewLayer(int bits = 16, int channels = 1)
        {
            // Every layer built here has two columns and one row.
            return new TileLayer(new MapsPixelFormat(bits), 2, 1,
                Enumerable.Range(0, channels).Select(index => new ChannelDefinition($"channel {index}")).ToArray());
        }

        private PerseusProject Open(params ILayer[] layers)
        {
            var project = new PerseusProject(folder, new LayerGroup(layers)) { CurrentLayer = layers.FirstOrDefault() };
            projectManager.OpenProject(project);
            return project;
        }

        private TileSetHistogramCalculator Calculator(ChannelDefinition channel)
        {
            // Single throws when there are no calculators or more than one, so each call also
            // works as an assertion.
            return manager.GetAnalyzers(channel.Guid).OfType<TileSetHistogramCalculator>().Single();
        }

        private (int Min, int Max) Range(ChannelDefinition channel)
        {
            var histogram = Calculator(channel).Histogram;
            // With zero tails the range is the lowest and the highest intensity counted.
            return (histogram.GetPixelMin(0), histogram.GetPixelMax(0, 0));
        }

        /// <summary>
        /// Writes a grayscale TIFF of one row holding the given intensities.
        /// </summary>
        private string WriteTile(string name, int bits, params int[] intensities)
        {
            // The file goes into the project folder, but only its name is returned, the same way
            // the example passes tile names.
            using var tiff = Tiff.Open(Path.Combine(folder, name), "w");
            tiff.SetField(TiffTag.IMAGEWIDTH, intensities.Length);
            tiff.SetField(TiffTag.IMAGELENGTH, 1);
            tiff.SetField(TiffTag.BITSPERSAMPLE, bits);
            tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
            tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
            tiff.SetField(TiffTag.ROWSPERSTRIP, 1);
            // 16-bit values are written with BitConverter, in the same byte order that the
            // calculator reads them back with BitConverter.ToUInt16.
            tiff.WriteScanline(bits == 8
                ? intensities.Select(intensity => (byte)intensity).ToArray()
                : intensities.SelectMany(intensity => BitConverter.GetBytes((UInt16)intensity)).ToArray(), 0);
            return name;
        }
    }
}
