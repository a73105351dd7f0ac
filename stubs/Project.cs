// Stand-in for the Perseus host application (Rendario.Applications.Perseus.Project), which is not
// here: the project and its layers, the project manager and the application. Each host operation
// changes its state and raises the event the host raises for it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;

using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Interfaces;

namespace Rendario.Applications.Perseus.Project
{
    public record LayerAddedEventArgs(ILayer Layer);

    public record LayerRemovedEventArgs(ILayer Layer);

    public record ProjectChangeEventArgs(IProject OldProject, IProject NewProject);

    public record TileLayerResetEventArgs;

    public record TileLayerResizeEventArgs;

    public record TileLayerResizedEventArgs;

    public record TileMovedEventArgs(int Plane, int TimeFrame, int OldColumn, int OldRow, int NewColumn, int NewRow);

    public record TileImageChangedEventArgs(int Plane, int TimeFrame, int Channel, int Column, int Row,
        string OldFilename, string NewFilename, Rectangle OldSubRect, Rectangle NewSubRect);

    public record TileImageRenamedEventArgs(int Plane, int TimeFrame, int Channel, int Column, int Row,
        string OldFilename, string NewFilename);

    public record MapsPixelFormat(int BitsPerPixel)
    {
        public const int BPP8 = 8;
    }

    public class ChannelDefinition
    {
        public ChannelDefinition(string name)
        {
            Name = name;
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; }
        public UInt16 UserMinPixelIntensity { get; set; }
        public UInt16 UserMaxPixelIntensity { get; set; }

        /// <summary>
        /// Raised where the host would redraw the channel with its new intensity range.
        /// </summary>
        public event EventHandler ChangesApplied;

        public void ApplyChanges()
        {
            ChangesApplied?.Invoke(this, EventArgs.Empty);
        }
    }

    public class TileLayer : ILayer, INotifyPropertyChanged
    {
        private readonly Dictionary<(int Plane, int TimeFrame, int Channel, int Column, int Row), (string Name, Rectangle SubRect)> tiles =
            new Dictionary<(int Plane, int TimeFrame, int Channel, int Column, int Row), (string Name, Rectangle SubRect)>();

        public TileLayer(MapsPixelFormat pixelFormat, uint columns, uint rows, params ChannelDefinition[] channels)
        {
            PixelFormat = pixelFormat;
            Columns = columns;
            Rows = rows;
            ChannelDefinitions = new ObservableCollection<ChannelDefinition>(channels);
            ChannelDefinitions.CollectionChanged += (sender, e) => ChannelsChanged?.Invoke(this, e);
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public uint Columns { get; private set; }
        public uint Rows { get; private set; }
        public int ReferencePlane { get; set; }
        public int TimeFrames { get; set; } = 1;
        public bool AutoCBCorrection { get; set; }
        public MapsPixelFormat PixelFormat { get; }
        public ObservableCollection<ChannelDefinition> ChannelDefinitions { get; }

        public event EventHandler<TileLayerResetEventArgs> LayerReset;
        public event EventHandler<TileLayerResizeEventArgs> ResizeBegin;
        public event EventHandler<TileLayerResizedEventArgs> Resized;
        public event EventHandler<TileLayerResizeEventArgs> ResizeFinished;
        public event EventHandler<TileMovedEventArgs> TileMoved;
        public event EventHandler<TileImageChangedEventArgs> TileImageChanged;
        public event EventHandler<TileImageRenamedEventArgs> TileImageRenamed;
        public event PropertyChangedEventHandler PropertyChanged;
        public event NotifyCollectionChangedEventHandler ChannelsChanged;

        public string GetFullTileName(string path, string filename)
        {
            return Path.Combine(path, filename);
        }

        /// <summary>
        /// Sets the image of a tile of one channel; an empty file name clears the tile.
        /// </summary>
        public void SetTileImage(int plane, int timeFrame, int channel, int column, int row, string filename, Rectangle subRect = default)
        {
            var key = (plane, timeFrame, channel, column, row);
            tiles.Remove(key, out var old);
            if (!string.IsNullOrEmpty(filename))
            {
                tiles[key] = (filename, subRect);
            }
            TileImageChanged?.Invoke(this, new TileImageChangedEventArgs(plane, timeFrame, channel, column, row, old.Name, filename, old.SubRect, subRect));
        }

        public void RenameTileImage(int plane, int timeFrame, int channel, int column, int row, string filename)
        {
            var key = (plane, timeFrame, channel, column, row);
            var old = tiles[key];
            tiles[key] = (filename, old.SubRect);
            TileImageRenamed?.Invoke(this, new TileImageRenamedEventArgs(plane, timeFrame, channel, column, row, old.Name, filename));
        }

        /// <summary>
        /// Moves the tile's images of every channel.
        /// </summary>
        public void MoveTile(int plane, int timeFrame, int oldColumn, int oldRow, int newColumn, int newRow)
        {
            foreach (var key in tiles.Keys.Where(k => (k.Plane, k.TimeFrame, k.Column, k.Row) == (plane, timeFrame, oldColumn, oldRow)).ToList())
            {
                tiles.Remove(key, out var tile);
                tiles[(plane, timeFrame, key.Channel, newColumn, newRow)] = tile;
            }
            TileMoved?.Invoke(this, new TileMovedEventArgs(plane, timeFrame, oldColumn, oldRow, newColumn, newRow));
        }

        public void Resize(uint columns, uint rows)
        {
            ResizeBegin?.Invoke(this, new TileLayerResizeEventArgs());
            Columns = columns;
            Rows = rows;
            foreach (var key in tiles.Keys.Where(k => k.Column >= columns || k.Row >= rows).ToList())
            {
                tiles.Remove(key);
            }
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Columns)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Rows)));
            Resized?.Invoke(this, new TileLayerResizedEventArgs());
            ResizeFinished?.Invoke(this, new TileLayerResizeEventArgs());
        }

        public void Reset()
        {
            tiles.Clear();
            LayerReset?.Invoke(this, new TileLayerResetEventArgs());
        }
    }

    public class LayerGroup : ILayerGroup
    {
        public LayerGroup(params ILayer[] layers)
        {
            Layers = new List<ILayer>(layers);
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public List<ILayer> Layers { get; }

        IEnumerable<ILayer> ILayerGroup.Layers => Layers;
    }

    public class PerseusProject : IProject
    {
        public PerseusProject(string fileSystemLocation, params ILayerGroup[] layerGroups)
        {
            FileSystemLocation = fileSystemLocation;
            LayerGroups = layerGroups;
        }

        public IEnumerable<ILayerGroup> LayerGroups { get; }
        public ILayer CurrentLayer { get; set; }
        public string FileSystemLocation { get; }

        public ILayer FindVisibleLayerByChannel(Guid channelGuid)
        {
            return FindLayerByChannel(LayerGroups, channelGuid);
        }

        private static ILayer FindLayerByChannel(IEnumerable<ILayer> layers, Guid channelGuid)
        {
            return layers.OfType<TileLayer>().FirstOrDefault(layer => layer.ChannelDefinitions.Any(channel => channel.Guid == channelGuid))
                ?? layers.OfType<ILayerGroup>().Select(group => FindLayerByChannel(group.Layers, channelGuid)).FirstOrDefault(layer => layer != null);
        }
    }

    /// <summary>
    /// The host's project service and project watcher in one.
    /// </summary>
    public class ProjectManager : IProjectService, IProjectWatcher
    {
        public IProject CurrentProject { get; private set; }

        public event EventHandler CurrentProjectChanging;
        public event EventHandler<LayerAddedEventArgs> LayerAdded;
        public event EventHandler<LayerRemovedEventArgs> LayerRemoved;
        public event EventHandler<ProjectChangeEventArgs> ProjectChanged;

        public void OpenProject(IProject project)
        {
            CurrentProjectChanging?.Invoke(this, EventArgs.Empty);
            var oldProject = CurrentProject;
            CurrentProject = project;
            ProjectChanged?.Invoke(this, new ProjectChangeEventArgs(oldProject, project));
        }

        public void AddLayer(LayerGroup group, ILayer layer)
        {
            group.Layers.Add(layer);
            LayerAdded?.Invoke(this, new LayerAddedEventArgs(layer));
        }

        public void RemoveLayer(LayerGroup group, ILayer layer)
        {
            group.Layers.Remove(layer);
            LayerRemoved?.Invoke(this, new LayerRemovedEventArgs(layer));
        }
    }

    public record PerseusApplication(IProjectWatcher ProjectWatcher) : IPerseusApplication;
}
