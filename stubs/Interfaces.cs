// Stand-in for the host's plug-in interfaces (Maps.Plugins.Interfaces and
// Rendario.Applications.Perseus.Interfaces), which are not here.
using System;
using System.Collections.Generic;

using Maps.Common.ImageAnalysis;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Interfaces
{
    public interface ILayer
    {
        Guid Guid { get; }
    }

    public interface ILayerGroup : ILayer
    {
        IEnumerable<ILayer> Layers { get; }
    }

    public interface IProject
    {
        IEnumerable<ILayerGroup> LayerGroups { get; }
        ILayer CurrentLayer { get; }
        string FileSystemLocation { get; }

        ILayer FindVisibleLayerByChannel(Guid channelGuid);
    }
}

namespace Rendario.Applications.Perseus.Interfaces
{
    public interface IPerseusApplication
    {
        IProjectWatcher ProjectWatcher { get; }
    }

    public interface IProjectWatcher
    {
        event EventHandler<LayerAddedEventArgs> LayerAdded;
        event EventHandler<LayerRemovedEventArgs> LayerRemoved;
        event EventHandler<ProjectChangeEventArgs> ProjectChanged;
    }

    public interface IImageAnalysisManager
    {
        IEnumerable<IImageAnalyzer> GetAnalyzers(ILayer layer);
        IEnumerable<IImageAnalyzer> GetAnalyzers(Guid guid);
        IEnumerable<IImageAnalyzer> GetAnalyzers(ILayer layer, Type analyzerType);
        IEnumerable<IImageAnalyzer> GetAnalyzers(Guid guid, Type analyzerType);

        event EventHandler<AnalyzersChangedEventArgs> AnalyzersChanged;
    }
}
