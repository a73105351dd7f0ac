// The start: does the host's part for the image analysis manager. It builds a project with one tile
// layer over the TIFF tiles of FOLDER, sets each tile in turn and prints the Auto CB range.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

using BitMiracle.LibTiff.Classic;
using Maps.Common.ImageAnalysis;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Services;
using Maps.Common.Services.Logging;
using Rendario.Applications.Perseus.AnalysisManager;
using Rendario.Applications.Perseus.Project;

// Without arguments, folder is null and Directory.Exists gives false, so tiles is empty and the
// usage text is printed.
var folder = args.FirstOrDefault();
// The pattern takes .tif and .tiff files, and sorting by name decides which file goes into which
// column.
var tiles = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.tif*").Order().ToArray() : [];
// Only one or three arguments are accepted, so two arguments also print the usage.
if (tiles.Length == 0 || (args.Length != 1 && args.Length != 3))
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER [BLACK% WHITE%]   (FOLDER holds grayscale TIFF tiles)");
    return 1;
}
// The invariant culture makes 0.5 parse the same way under any locale, and text that is not a
// number throws FormatException.
var blackTailPercent = args.Length == 3 ? double.Parse(args[1], CultureInfo.InvariantCulture) : 0.5;
var whiteTailPercent = args.Length == 3 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 0.5;

var projectManager = new ProjectManager();
// GetService indexes a dictionary by type, so every service is registered before the manager below
// is built.
MapsServices.Register<ILoggingService>(new ConsoleLoggingService());
MapsServices.Register<IConfigurationService>(new ConfigurationService(new HistogramSettings(blackTailPercent, whiteTailPercent)));
MapsServices.Register<IHistogramService>(new HistogramService());
MapsServices.Register<IProjectService>(projectManager);

int bitsPerPixel;
// The first tile's bit depth is used for the whole layer.
using (var firstTile = Tiff.Open(tiles[0], "r"))
{
    bitsPerPixel = firstTile.GetField(TiffTag.BITSPERSAMPLE)[0].ToInt();
}
var channel = new ChannelDefinition("Channel 1");
var layer = new TileLayer(new MapsPixelFormat(bitsPerPixel), (uint)tiles.Length, 1, channel) { AutoCBCorrection = true };
// Auto CB results are applied only to the current layer, so the layer is made current.
var project = new PerseusProject(folder, new LayerGroup(layer)) { CurrentLayer = layer };
channel.ChangesApplied += (sender, e) =>
    Console.WriteLine($"{channel.Name} applied: min {channel.UserMinPixelIntensity}, max {channel.UserMaxPixelIntensity}");

using (var manager = new ImageAnalysisManager(new PerseusApplication(projectManager)))
{
    manager.AnalyzersChanged += (sender, e) => Console.WriteLine($"analyzers changed: {e.Guid}");
    projectManager.OpenProject(project);
    for (int column = 0; column < tiles.Length; column++)
    {
        Console.WriteLine($"tile {column}: {Path.GetFileName(tiles[column])} ({bitsPerPixel}-bit)");
        // The layer has one row, and ReferencePlane 0 with TimeFrames 1 makes plane 0 and time
        // frame 0 the ones counted.
        layer.SetTileImage(0, 0, 0, column, 0, Path.GetFileName(tiles[column]));
    }
}
return 0;
