// Stand-in for the host application's services: plain in-memory versions that the example and the tests register.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Maps.Common.VectorGraphics;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.ViewModels.Messaging;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Host
{
    public class ServiceLocator : IServiceLocator
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        public void Register<T>(T service) => services[typeof(T)] = service;

        public T GetService<T>() => services.TryGetValue(typeof(T), out object service) ? (T)service : default(T);
    }

    public class EventAggregator : IEventAggregator
    {
        private readonly List<Action<object>> handlers = new List<Action<object>>();

        public void Subscribe(Action<object> handler) => handlers.Add(handler);

        public void PublishOnCurrentThread(object message) => handlers.ForEach(handler => handler(message));
    }

    /// <summary>The licence server stand-in: it refuses every licence.</summary>
    public class LicenseService : ILicenseService
    {
        public ILicense GetLicense(LicenseOptionName option) => new RefusedLicense();

        private class RefusedLicense : ILicense
        {
            public bool IsActivated => false;
        }
    }

    public class Project : IProject
    {
        public Project(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
        }

        public string FileSystemLocation { get; }
    }

    public class ApplicationService : IApplicationService
    {
        private IProject currentProject;

        public event EventHandler CurrentProjectChanged;

        public bool IsOfflineViewer { get; set; }

        public IProject CurrentProject
        {
            get { return currentProject; }
            set
            {
                currentProject = value;
                CurrentProjectChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class SystemLockService : ISystemLockService
    {
        private bool isLocked;

        public event EventHandler IsLockedChanged;

        public bool IsLocked
        {
            get { return isLocked; }
            set
            {
                isLocked = value;
                IsLockedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    /// <summary>Runs the action at once, on the calling thread.</summary>
    public class DispatcherService : IDispatcherService
    {
        public void BeginInvoke(Action action) => action();
    }

    public class SelectionService : ISelectionService
    {
        public ILayer CurrentLayer { get; private set; }

        public void SelectLayer(ILayer layer) => CurrentLayer = layer;
    }

    public class LayerGroup : ILayerGroup
    {
        public List<ILayer> Layers { get; } = new List<ILayer>();
    }

    public class AnnotationLayer : IAnnotationLayer
    {
        public AnnotationLayer(string name, Position origin, IAnnotationManager annotationManager)
        {
            Name = name;
            Origin = origin;
            AnnotationManager = annotationManager;
        }

        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; }
        public Position Origin { get; set; }
        public System.Drawing.Color Color { get; set; }
        public IAnnotationManager AnnotationManager { get; }

        public override string ToString() => Name + " at " + Origin + ", " + Color;
    }

    /// <summary>One root group; every created layer is kept in its group and in creation order.</summary>
    public class LayersManagerService : ILayersManagerService
    {
        private readonly LayerGroup root = new LayerGroup();

        public List<AnnotationLayer> CreatedLayers { get; } = new List<AnnotationLayer>();

        public ILayerGroup FindParent(Guid layer) => root.Layers.Any(child => child.Guid == layer) ? root : null;

        public IEnumerable<ILayerGroup> GetRootLayerGroups() => new[] { root };

        public IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup parentGroup, Position position, Angle rotation, Length width, Length height, IAnnotationManager annotationManager)
        {
            AnnotationLayer layer = new AnnotationLayer(name, position, annotationManager);
            ((LayerGroup)parentGroup).Layers.Add(layer);
            CreatedLayers.Add(layer);
            return layer;
        }
    }

    /// <summary>Copies attached files into the current project's folder, under the layer's Guid.</summary>
    public class DataStorageService : IDataStorageService
    {
        private readonly IApplicationService applicationService;

        public DataStorageService(IApplicationService applicationService)
        {
            this.applicationService = applicationService;
        }

        public IDataStoreResult StoreFileForLayer(string file, Guid layer, IPluginDescriptor plugin, bool move)
        {
            if (!File.Exists(file))
            {
                return null;
            }
            string pathInProject = Path.Combine(layer.ToString(), Path.GetFileName(file));
            string target = Path.Combine(applicationService.CurrentProject.FileSystemLocation, pathInProject);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (move)
            {
                File.Move(file, target);
            }
            else
            {
                File.Copy(file, target, true);
            }
            return new DataStoreResult(pathInProject);
        }

        public bool DeleteFileFromLayer(Guid layer, string pathInProject)
        {
            string path = Path.Combine(applicationService.CurrentProject.FileSystemLocation, pathInProject);
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        private class DataStoreResult : IDataStoreResult
        {
            public DataStoreResult(string pathInProject)
            {
                PathInProject = pathInProject;
            }

            public string PathInProject { get; }
        }
    }
}
