/*
 * Maintains a Guid-keyed registry of image analyzers for the tile layers of the open project, and
 * the only analyzer this class creates is a TileSetHistogramCalculator per channel. Project
 * watcher and project service events create or dispose analyzers as layers, channels and projects
 * come and go. Tile layer events (reset, resize, tile moves, image changes and renames) are
 * forwarded to that layer's analyzers. When a calculator's histogram changes and its layer has
 * AutoCBCorrection set, the channel's user pixel range is recomputed from the histogram tails.
 * After construction the dictionary is read and changed only under globalLock, and callers receive
 * copies of its lists. AnalyzersChanged reports each Guid whose analyzers were added or removed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

using Maps.Common.ImageAnalysis;
using Maps.Common.PerseusBase.Settings;
using Maps.Common.Services;

using Maps.Plugins.Interfaces;

namespace Rendario.Applications.Perseus.AnalysisManager
{
    public class ImageAnalysisManager : IImageAnalysisManager, IDisposable
    {
        /// <summary>
        /// Both service properties resolve through MapsServices on every access rather than caching
        /// the instance.
        /// </summary>
        private IHistogramService histogramService => MapsServices.GetService<IHistogramService>();
        private IProjectService projectService => MapsServices.GetService<IProjectService>();

        private readonly IProjectWatcher projectWatcher;

        /// <summary>
        /// Read once in the constructor; its black and white tail percentages drive the auto
        /// contrast step in HistogramCalculator_HistogramChanged.
        /// </summary>
        private IHistogramSettings histogramSettings;

        /// <summary>
        /// Maps a Guid to the analyzers registered under it. Entries created in this class are
        /// keyed by channel Guid and hold a TileSetHistogramCalculator. Lookups and removals also
        /// try the layer's own Guid, though nothing here adds under that key.
        /// </summary>
        private Dictionary<Guid, List<IImageAnalyzer>> imageAnalyzers;

        /// <summary>
        /// Set by Dispose(bool) so that a second Dispose call does nothing.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Guards imageAnalyzers and the event wiring. C# lock is reentrant, which the recursive
        /// create and remove calls for layer groups rely on, since they re-enter it on the same
        /// thread.
        /// </summary>
        private object globalLock = new object();

        /// <summary>
        /// Takes the project watcher from the application and subscribes to layer and project
        /// events. Layers already present in the current project get no analyzers here; they are
        /// created only when LayerAdded or ProjectChanged fires later.
        /// </summary>
        public ImageAnalysisManager(IPerseusApplication application)
        {
            projectWatcher = application.ProjectWatcher;

            imageAnalyzers = new Dictionary<Guid, List<IImageAnalyzer>>();

            histogramSettings = MapsServices.GetService<IConfigurationService>().GetSettings<IHistogramSettings>();

            lock (globalLock)
            {
                projectWatcher.LayerAdded += projectWatcher_LayerAdded;
                projectWatcher.LayerRemoved += projectWatcher_LayerRemoved;
                projectWatcher.ProjectChanged += projectWatcher_ProjectChanged;
                projectService.CurrentProjectChanging += ProjectManager_CurrentProjectChanging;
            }
        }

        /// <summary>
        /// Runs before the current project is replaced, removing analyzers and layer subscriptions
        /// for every top-level layer group of the outgoing project. Unlike the watcher handlers it
        /// has no try/catch, so an exception propagates to the project service.
        /// </summary>
        private void ProjectManager_CurrentProjectChanging(object sender, EventArgs e)
        {
            if (projectService.CurrentProject != null)
            {
                foreach (var layer in projectService.CurrentProject.LayerGroups)
                {
                    RemoveAnalyzersForLayer(layer);
                }
            }
        }

        /// <summary>
        /// Exceptions are logged and swallowed here, so the project watcher never receives them.
        /// </summary>
        void projectWatcher_LayerAdded(object sender, LayerAddedEventArgs e)
        {
            try
            {
                CreateAnalyzersForLayer(e.Layer);
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in projectWatcher_LayerAdded", ex);
            }
        }

        void projectWatcher_LayerRemoved(object sender, LayerRemovedEventArgs e)
        {
            try
            {
                RemoveAnalyzersForLayer(e.Layer);
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in projectWatcher_LayerRemoved", ex);
            }
        }

        void projectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            try
            {
                // Old layers are cleaned up before new ones are set up. If both projects shared a
                // channel Guid, creating first would find the existing calculator and skip it, and
                // the removal would then dispose it, leaving the channel without one.
                if(e.OldProject != null)
                {
                    foreach (var layer in e.OldProject.LayerGroups)
                    {
                        RemoveAnalyzersForLayer(layer);
                    }
                }

                if(e.NewProject != null)
                {
                    foreach (var layer in e.NewProject.LayerGroups)
                    {
                        CreateAnalyzersForLayer(layer);
                    }
                }
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in projectWatcher_ProjectChanged", ex);
            }
        }

        /// <summary>
        /// Subscribes to a tile layer's events and builds a histogram calculator for each of its
        /// channels; a layer group is walked recursively so nested tile layers are handled too.
        /// AnalyzersChanged for this call's channels is raised after its lock block ends, but calls
        /// made for sublayers raise theirs while the caller still holds the lock.
        /// </summary>
        public void CreateAnalyzersForLayer(ILayer layer)
        {
            var analyzersChanged = new List<Guid>();

            lock (globalLock)
            {
                if (layer is TileLayer)
                {
                    TileLayer tileLayer = layer as TileLayer;

                    // These subscriptions must stay in step with UnsubscribeFromLayer, which
                    // removes the same nine handlers.
                    tileLayer.LayerReset += TileLayer_LayerReset;
                    tileLayer.Resized += TileLayer_Resized;
                    tileLayer.ResizeBegin += TileLayer_ResizeBegin;
                    tileLayer.ResizeFinished += TileLayer_ResizeFinished;
                    tileLayer.TileMoved += TileLayer_TileMoved;
                    tileLayer.TileImageChanged += TileLayer_TileImageChanged;
                    tileLayer.TileImageRenamed += TileLayer_TileImageRenamed;
                    tileLayer.PropertyChanged += TileLayer_PropertyChanged;
                    tileLayer.ChannelsChanged += TileLayer_ChannelsChanged;

                    // Holds only the Guids of channels that actually got a new calculator, so
                    // channels that already had one raise no AnalyzersChanged.
                    analyzersChanged = CreateAnalyzersForTileLayerChannels(tileLayer, tileLayer.ChannelDefinitions);
                }
                if (layer is ILayerGroup)
                {
                    foreach (var subLayer in(layer as ILayerGroup).Layers)
                    {
                        CreateAnalyzersForLayer(subLayer);
                    }
                }
            }

            foreach (var guid in analyzersChanged)
            {
                OnAnalyzersChanged(guid);
            }
        }

        /// <summary>
        /// Reacts to a recalculated histogram by finding the visible layer that owns the
        /// calculator's channel. Only tile layers are handled, and only when the sender is a
        /// TileSetHistogramCalculator. No try/catch is present, so exceptions reach whoever raised
        /// HistogramChanged.
        /// </summary>
        private void HistogramCalculator_HistogramChanged(object sender, HistogramChangeEventArgs e)
        {
            if (sender is TileSetHistogramCalculator)
            {
                var histogramCalculator = (TileSetHistogramCalculator)sender;
                //find tile layer
                var layer = projectService.CurrentProject.FindVisibleLayerByChannel(histogramCalculator.ChannelGuid);
                var tileLayer = layer as TileLayer;

                if (tileLayer != null)
                {
                    // Changes caused by tile images are applied only for the current layer.
                    // Histogram changes with any other reason still reach the auto contrast step
                    // below for any visible layer.
                    if(e.Reason == HistogramChangeReason.TileImagesChanged)
                    {
                        // Only reset histogram if image is from currently active layer
                        if(projectService.CurrentProject.CurrentLayer?.Guid != layer.Guid)
                        {
                            return;
                        }
                    }

                    // Update calculated pixel min max if "Auto CB" is enabled
                    if (tileLayer.AutoCBCorrection)
                    {
                        var histogram = histogramCalculator.Histogram;

                        // First() throws if the layer has no channel with the calculator's Guid.
                        var channel = tileLayer.ChannelDefinitions.Where(item => item.Guid == histogramCalculator.ChannelGuid).First();
                        // The minimum comes from the black tail percentage and the maximum from
                        // both tail percentages. Convert.ToUInt16 throws OverflowException for a
                        // value outside 0 to 65535.
                        channel.UserMinPixelIntensity = Convert.ToUInt16(histogram.GetPixelMin(histogramSettings.BlackTailPercent));
                        channel.UserMaxPixelIntensity = Convert.ToUInt16(histogram.GetPixelMax(histogramSettings.WhiteTailPercent, histogramSettings.BlackTailPercent));
                        channel.ApplyChanges();
                    }
                }
            }
        }

        /// <summary>
        /// Reverse of CreateAnalyzersForLayer: it unsubscribes, then disposes and removes the
        /// analyzers of every channel and of the layer's own Guid, and walks groups recursively.
        /// Every channel Guid and the layer Guid are reported through AnalyzersChanged, even when
        /// nothing was registered under them.
        /// </summary>
        public void RemoveAnalyzersForLayer(ILayer layer)
        {
            var analyzersChanged = new List<Guid>();

            lock (globalLock)
            {
                if (layer is TileLayer)
                {
                    TileLayer tileLayer = layer as TileLayer;

                    // Handlers are detached before the analyzers are disposed, so later tile
                    // events from this layer no longer reach them.
                    UnsubscribeFromLayer(tileLayer);

                    foreach (ChannelDefinition channel in tileLayer.ChannelDefinitions)
                    {
                        //remove analyzers (dispose and remove)
                        var key = channel.Guid;
                        List<IImageAnalyzer> analyzers;
                        if (imageAnalyzers.TryGetValue(key, out analyzers))
                        {
                            foreach (var analyzer in analyzers)
                            {
                                analyzer.Dispose();
                            }
                        }

                        // Remove on a missing key is a no-op, so a channel that never had
                        // analyzers passes through without error.
                        imageAnalyzers.Remove(key);
                        analyzersChanged.Add(key);
                    }

                    //remove analyzers (dispose and remove)
                    var layerAnalyzersKey = layer.Guid;
                    List<IImageAnalyzer> layerAnalyzers;
                    if (imageAnalyzers.TryGetValue(layerAnalyzersKey, out layerAnalyzers))
                    {
                        foreach (var analyzer in layerAnalyzers)
                        {
                            analyzer.Dispose();
                        }
                    }

                    imageAnalyzers.Remove(layerAnalyzersKey);
                    analyzersChanged.Add(layerAnalyzersKey);
                }
                if (layer is ILayerGroup)
                {
                    foreach (var subLayer in (layer as ILayerGroup).Layers)
                    {
                        RemoveAnalyzersForLayer(subLayer);
                    }
                }
            }

            foreach (var guid in analyzersChanged)
            {
                OnAnalyzersChanged(guid);
            }
        }


        /// <summary>
        /// Resets every analyzer found for the layer, both under its channel Guids and under its
        /// own Guid.
        /// </summary>
        private void TileLayer_LayerReset(object sender, TileLayerResetEventArgs e)
        {
            try
            {
                var analyzers = GetAnalyzers(sender as TileLayer);
                
                foreach (var analyzer in analyzers)
                {
                    (analyzer as ITileSetImageAnalyzer).Reset();
                } 
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in TileLayer_LayerReset", ex);
            }
        }

        /// <summary>
        /// Opens a batch with BatchBegin on each analyzer of the layer. TileLayer_ResizeFinished
        /// closes it with BatchEnd, and TileLayer_Resized supplies the new grid size.
        /// </summary>
        private void TileLayer_ResizeBegin(object sender, TileLayerResizeEventArgs e)
        {
            try
            {
                TileLayer tilelayer = sender as TileLayer;

                var analyzers = GetAnalyzers(tilelayer);

                foreach (var analyzer in analyzers)
                {
                    (analyzer as ITileSetImageAnalyzer).BatchBegin();
                } 
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in TileLayer_ResizeBegin", ex);
            }
        }

        /// <summary>
        /// Forwards the layer's current column and row counts to every analyzer of the layer.
        /// </summary>
        private void TileLayer_Resized(object sender, TileLayerResizedEventArgs e)
        {
            try
            {
                TileLayer tilelayer = sender as TileLayer;

                var analyzers = GetAnalyzers(tilelayer);

                foreach (var analyzer in analyzers)
                {
                    (analyzer as ITileSetImageAnalyzer).Resize((int)tilelayer.Columns, (int)tilelayer.Rows);
                } 
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in TileLayer_Resized", ex);
            }
        }

        private void TileLayer_ResizeFinished(object sender, TileLayerResizeEventArgs e)
        {
            try
            {
                TileLayer tilelayer = sender as TileLayer;

                var analyzers = GetAnalyzers(tilelayer);

                foreach (var analyzer in analyzers)
                {
                    (analyzer as ITileSetImageAnalyzer).BatchEnd();
                } 
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in TileLayer_ResizeFinished", ex);
            }
        }

        /// <summary>
        /// Forwards a tile move to the analyzers of each channel of the layer. Unlike the reset and
        /// resize handlers, it looks up only channel Guids and not the layer's own Guid.
        /// </summary>
        private void TileLayer_TileMoved(object sender, TileMovedEventArgs e)
        {
            try
            {
                TileLayer tilelayer = sender as TileLayer;

                // Toggling layer changes the reference plane and channels to be different to what
                // analyzer is set-up with, in addition when toggling TimeFrames is not changed
                // so check these to keep analyzers and tilelayers in sync
                if (e.Plane != tilelayer.ReferencePlane)
                {
                    return;
                }

                // Only the last time frame is analyzed. With TimeFrames = 3, an event for frame 2
                // passes, while events for frames 0 and 1 return here.
                if (e.TimeFrame != tilelayer.TimeFrames - 1)
                {
                    return;
                }

                foreach (var channel in tilelayer.ChannelDefinitions)
                {
                    var key = channel.Guid;
                    var analyzers = GetAnalyzers(key);

                    foreach (var analyzer in analyzers)
                    {
                        (analyzer as ITileSetImageAnalyzer).TileImageMoved(e.OldColumn, e.OldRow, e.NewColumn, e.NewRow);
                    } 
                }
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in TileLayer_TileMoved", ex);
            }
        }

        /// <summary>
        /// Turns the event's file names into full tile names under the project's file system
        /// location. It passes them, with the old and new sub-rectangles, to the analyzers of the
        /// single channel at index e.Channel.
        /// </summary>
        private void TileLayer_TileImageChanged(object sender, TileImageChangedEventArgs e)
        {
            try
            {
                TileLayer tilelayer = sender as TileLayer;

                // Toggling layer changes the reference plane and channels to be different to what
                // analyzer is set-up with, in addition when toggling TimeFrames is not changed
                // so check these to keep analyzers and tilelayers in sync
                if(e.Plane != tilelayer.ReferencePlane)
                {
                    return;
                }

                if(e.TimeFrame != tilelayer.TimeFrames - 1)
                {
                    return;
                }
                var path = projectService.CurrentProject.FileSystemLocation;
                var oldTileName = "";
                // GetFullTileName is called only for a non-empty name; otherwise the initial value
                // is passed on unchanged.
                if (!string.IsNullOrEmpty(e.OldFilename))
                {
                    oldTileName = tilelayer.GetFullTileName(path, e.OldFilename);
                }

                var newTileName = "";
                if (!string.IsNullOrEmpty(e.NewFilename))
                {
                    newTileName = tilelayer.GetFullTileName(path, e.NewFilename);
                }

                // An e.Channel outside ChannelDefinitions throws here, and the catch below logs
                // it.
                var analyzers = GetAnalyzers(tilelayer.ChannelDefinitions[e.Channel].Guid);

                foreach (var analyzer in analyzers)
                {
                    (analyzer as ITileSetImageAnalyzer).TileImageChanged(e.Column, e.Row,
                        oldTileName, newTileName, e.OldSubRect, e.NewSubRect);
                }
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in TileLayer_TileImageChanged", ex);
            }
        }

        /// <summary>
        /// Uses the same plane, time frame and name handling as TileLayer_TileImageChanged, but
        /// calls TileImageRenamed, which takes no sub-rectangles.
        /// </summary>
        private void TileLayer_TileImageRenamed(object sender, TileImageRenamedEventArgs e)
        {
            try
            {
                TileLayer tilelayer = sender as TileLayer;

                // Toggling layer changes the reference plane and channels to be different to what
                // analyzer is set-up with, in addition when toggling TimeFrames is not changed
                // so check these to keep analyzers and tilelayers in sync
                if (e.Plane != tilelayer.ReferencePlane)
                {
                    return;
                }

                if (e.TimeFrame != tilelayer.TimeFrames - 1)
                {
                    return;
                }
                var path = projectService.CurrentProject.FileSystemLocation;
                var oldTileName = "";
                if (!string.IsNullOrEmpty(e.OldFilename))
                {
                    oldTileName = tilelayer.GetFullTileName(path, e.OldFilename);
                }

                var newTileName = "";
                if (!string.IsNullOrEmpty(e.NewFilename))
                {
                    newTileName = tilelayer.GetFullTileName(path, e.NewFilename);
                }

                var analyzers = GetAnalyzers(tilelayer.ChannelDefinitions[e.Channel].Guid);

                foreach (var analyzer in analyzers)
                {
                    (analyzer as ITileSetImageAnalyzer).TileImageRenamed(e.Column, e.Row,
                        oldTileName, newTileName);
                }
            }
            catch (Exception ex)
            {
                Properties.Log.Error("Exception in TileLayer_TileImageRenamed", ex);
            }
        }

        /// <summary>
        /// Keeps analyzers in step with a tile layer's channel collection. Move changes nothing and
        /// returns early. Reset throws NotSupportedException out of this handler to whoever raised
        /// ChannelsChanged. Add, Remove and Replace dispose analyzers for OldItems, then build
        /// calculators for NewItems, so Replace does both.
        /// </summary>
        private void TileLayer_ChannelsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Move:
                    {
                        return;
                    }
                case NotifyCollectionChangedAction.Reset:
                    {
                        throw new NotSupportedException("NotifyCollectionChangedEventArgs.Action Reset is not supported!");
                    }
                default:
                    {
                        if (e.OldItems != null)
                        {
                            // Each removed channel gets its own try, so one failure does not stop
                            // the rest. AnalyzersChanged is raised after the lock is released.
                            foreach (ChannelDefinition channelDefinition in e.OldItems)
                            {
                                try
                                {
                                    Guid key;
                                    lock (globalLock)
                                    {
                                        //remove analyzers (dispose and remove)
                                        key = channelDefinition.Guid;
                                        List<IImageAnalyzer> analyzers;
                                        if (imageAnalyzers.TryGetValue(key, out analyzers))
                                        {
                                            foreach (var analyzer in analyzers)
                                            {
                                                analyzer.Dispose();
                                            }
                                        }

                                        imageAnalyzers.Remove(key);
                                    }
                                    OnAnalyzersChanged(key);
                                }
                                catch (Exception ex)
                                {
                                    Properties.Log.Error("Exception in TileLayer_ChannelDefinitions_CollectionChanged while removing analyzers", ex);
                                }
                            }
                        }
                        break;
                    }
            }

            if(e.NewItems != null)
            {
                // No try/catch surrounds this loop; CreateAnalyzersForTileLayerChannels logs
                // failures per channel itself.
                foreach (Guid guid in CreateAnalyzersForTileLayerChannels(sender as TileLayer, e.NewItems))
                {
                    OnAnalyzersChanged(guid);
                }
            }
        }

        /// <summary>
        /// For each channel without a TileSetHistogramCalculator, it gets or creates the channel's
        /// histogram, wires up a new calculator and adds it to the channel's list. It returns the
        /// Guids that got a calculator. A current project is required, since its file system
        /// location is read before the lock.
        /// </summary>
        private List<Guid> CreateAnalyzersForTileLayerChannels(TileLayer tileLayer, System.Collections.IEnumerable channelDefinitions)
        {
            bool pixelRangeCreated;

            var analyzersChanged = new List<Guid>();
            var path = projectService.CurrentProject.FileSystemLocation;

            lock (globalLock)
            {
                foreach (ChannelDefinition channelDefinition in channelDefinitions)
                {
                    try
                    {
                        List<IImageAnalyzer> analyzers;
                        if(imageAnalyzers.TryGetValue(channelDefinition.Guid, out analyzers))
                        {
                            // if calculator already present, nothing to do, otherwise
                            // continue to add calculator for channel
                            if (analyzers.Any(analyzer => analyzer is TileSetHistogramCalculator))
                            {
                                // A channel whose list exists but lacks a calculator keeps its
                                // other analyzers and falls through to get one added.
                                continue;
                            }
                        }
                        else
                        {
                            analyzers = new List<IImageAnalyzer>();
                            imageAnalyzers.Add(channelDefinition.Guid, analyzers);
                        }

                        //Create new histogram if not found
                        var histogram = histogramService.GetOrCreateHistogram(channelDefinition.Guid, out pixelRangeCreated);
                        // Only a newly created histogram gets its range set: 255 for 8-bit pixel
                        // formats, otherwise 65535. An existing histogram keeps its
                        // MaxPixelIntensity.
                        if (pixelRangeCreated)
                        {
                            histogram.MaxPixelIntensity = tileLayer.PixelFormat.BitsPerPixel == MapsPixelFormat.BPP8 ? (UInt16)byte.MaxValue : UInt16.MaxValue;
                        }

                        //create histogram calculator
                        var histogramCalculator = new TileSetHistogramCalculator(path, channelDefinition.Guid);
                        // Subscribing before Initialize means that any HistogramChanged raised
                        // during initialization already reaches the auto contrast handler.
                        histogramCalculator.HistogramChanged += HistogramCalculator_HistogramChanged;
                        histogramCalculator.Initialize(histogram);

                        analyzers.Add(histogramCalculator);
                        analyzersChanged.Add(channelDefinition.Guid);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged, and the loop moves on to the next channel.
                        Properties.Log.Error("Exception in TileLayer_ChannelDefinitions_CollectionChanged while adding analyzers", ex);
                    }
                }
            }

            return analyzersChanged;
        }

        private void TileLayer_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            
        }

        #region IImageAnalysisManager implementation
        /// <summary>
        /// Returns a new list filled under the lock: the analyzers under the layer's own Guid
        /// first, then those of each channel in ChannelDefinitions order. Callers can enumerate it
        /// without the lock. An unknown layer gives an empty list, not null.
        /// </summary>
        public IEnumerable<IImageAnalyzer> GetAnalyzers(ILayer layer)
        {
            var analyzers = new List<IImageAnalyzer>();

            lock (globalLock)
            {
                List<IImageAnalyzer> layerAnalyzers;
                if (imageAnalyzers.TryGetValue(layer.Guid, out layerAnalyzers))
                {
                    analyzers.AddRange(layerAnalyzers);
                } 

                if (layer is TileLayer)
                {
                    var tileLayer = layer as TileLayer;
                    foreach (var channel in tileLayer.ChannelDefinitions)
                    {
                        var key = channel.Guid;

                        List<IImageAnalyzer> channelAnalyzers;
                        if (imageAnalyzers.TryGetValue(key, out channelAnalyzers))
                        {
                            analyzers.AddRange(channelAnalyzers);
                        }
                    } 
                }
            }
            return analyzers;
        }

        /// <summary>
        /// Snapshot of the analyzers registered under one Guid, or an empty list if there are none.
        /// </summary>
        public IEnumerable<IImageAnalyzer> GetAnalyzers(Guid guid)
        {
            var analyzers = new List<IImageAnalyzer>();

            lock (globalLock)
            {
                List<IImageAnalyzer> layerAnalyzers;
                if (imageAnalyzers.TryGetValue(guid, out layerAnalyzers))
                {
                    analyzers.AddRange(layerAnalyzers);
                }
            }
            return analyzers;
        }

        /// <summary>
        /// Same as GetAnalyzers(ILayer) but keeps only analyzers whose runtime type equals
        /// analyzerType exactly, so a derived type does not match.
        /// </summary>
        public IEnumerable<IImageAnalyzer> GetAnalyzers(ILayer layer, Type analyzerType)
        {
            var analyzers = new List<IImageAnalyzer>();

            lock (globalLock)
            {
                List<IImageAnalyzer> layerAnalyzers;
                if (imageAnalyzers.TryGetValue(layer.Guid, out layerAnalyzers))
                {
                    foreach (var analyzer in layerAnalyzers)
                    {
                        if (analyzer.GetType() == analyzerType)
                        {
                            analyzers.Add(analyzer);
                        }    
                    }
                }

                if (layer is TileLayer)
                {
                    var tileLayer = layer as TileLayer;
                    foreach (var channel in tileLayer.ChannelDefinitions)
                    {
                        var key = channel.Guid;

                        List<IImageAnalyzer> channelAnalyzers;
                        if (imageAnalyzers.TryGetValue(key, out channelAnalyzers))
                        {
                            foreach (var analyzer in channelAnalyzers)
                            {
                                if (analyzer.GetType() == analyzerType)
                                {
                                    analyzers.Add(analyzer);
                                }    
                            }
                        }
                    } 
                }
            }
            return analyzers;
        }

        /// <summary>
        /// Exact runtime type filter over a single Guid's analyzers; an unknown Guid gives an empty
        /// list.
        /// </summary>
        public IEnumerable<IImageAnalyzer> GetAnalyzers(Guid guid, Type analyzerType)
        {
            var analyzers = new List<IImageAnalyzer>();

            lock (globalLock)
            {
                List<IImageAnalyzer> layerAnalyzers;
                if (imageAnalyzers.TryGetValue(guid, out layerAnalyzers))
                {
                    foreach (var analyzer in layerAnalyzers)
                    {
                        if (analyzer.GetType() == analyzerType)
                        {
                            analyzers.Add(analyzer);
                        }
                    }
                    
                } 
            }
            return analyzers;
        }

        public event EventHandler<AnalyzersChangedEventArgs> AnalyzersChanged;

        /// <summary>
        /// Copying the delegate first means a handler removed on another thread between the null
        /// check and the call cannot cause a NullReferenceException.
        /// </summary>
        private void OnAnalyzersChanged(Guid guid)
        {
            var handle = AnalyzersChanged;

            if (handle != null)
            {
                handle(this, new AnalyzersChangedEventArgs(guid));
            }
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unsubscribes from the project watcher, the project service and the current project's
        /// tile layers. Analyzers are disposed but not removed from the dictionary, and no
        /// AnalyzersChanged is raised.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // Because of the disposed flag, only the first call does any work, whether or not
            // disposing is true.
            if (!disposed)
            {
                if (disposing)
                {
                    lock (globalLock)
                    {
                        projectWatcher.LayerAdded -= projectWatcher_LayerAdded;
                        projectWatcher.LayerRemoved -= projectWatcher_LayerRemoved;
                        projectWatcher.ProjectChanged -= projectWatcher_ProjectChanged;
                        projectService.CurrentProjectChanging -= ProjectManager_CurrentProjectChanging;
                        if (projectService.CurrentProject != null)
                        {
                            foreach (var layer in projectService.CurrentProject.LayerGroups)
                            {
                                UnsubscribeFromLayer(layer);
                            }
                        }

                        //dispose analyzers
                        foreach (var analyzers in imageAnalyzers.Values)
                        {
                            foreach (var analyzer in analyzers)
                            {
                                analyzer.Dispose();
                            }
                        }
                    }
                }

                disposed = true;
            }
        }

        /// <summary>
        /// Detaches the nine handlers attached in CreateAnalyzersForLayer and recurses through
        /// layer groups.
        /// </summary>
        private void UnsubscribeFromLayer(ILayer layer)
        {
            if (layer is TileLayer)
            {
                TileLayer tileLayer = layer as TileLayer;

                tileLayer.LayerReset -= TileLayer_LayerReset;
                tileLayer.Resized -= TileLayer_Resized;
                tileLayer.ResizeBegin -= TileLayer_ResizeBegin;
                tileLayer.ResizeFinished -= TileLayer_ResizeFinished;
                tileLayer.TileMoved -= TileLayer_TileMoved;
                tileLayer.TileImageChanged -= TileLayer_TileImageChanged;
                tileLayer.TileImageRenamed -= TileLayer_TileImageRenamed;
                tileLayer.PropertyChanged -= TileLayer_PropertyChanged;
                tileLayer.ChannelsChanged -= TileLayer_ChannelsChanged;
            }
            if (layer is ILayerGroup)
            {
                foreach (var subLayer in (layer as ILayerGroup).Layers)
                {
                    UnsubscribeFromLayer(subLayer);
                }
            }
        }
        #endregion
    }

}
