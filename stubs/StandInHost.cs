// Stand-in for the host application itself: it creates its services, registers them with a locator
// and with MapsServices, the way the host does before it loads a plug-in.
using System.IO;
using Maps.Common.Services;
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels.Messaging;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;

namespace Maps.Host
{
    public class StandInHost
    {
        /// <summary>
        /// Opens the project in the given folder, or in a new temporary one when none is given.
        /// Without a microscope no ISemManager is served.
        /// </summary>
        public StandInHost(string projectFolder, TextWriter output, bool withMicroscope = true, bool offlineViewer = false)
        {
            projectFolder = projectFolder ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Application = new ApplicationService { CurrentProject = new Project(projectFolder), IsOfflineViewer = offlineViewer };
            Dialogs = new DialogService(output);
            if (withMicroscope)
            {
                Locator.Register<ISemManager>(Microscope);
            }
            Locator.Register<IDialogService>(Dialogs);
            Locator.Register<IDialogFactoryService>(Dialogs);
            Locator.Register<IApplicationService>(Application);
            Locator.Register<ISystemLockService>(Lock);
            Locator.Register<ILayersManagerService>(Layers);
            Locator.Register<ISelectionService>(Selection);
            Locator.Register<IDataStorageService>(new DataStorageService(Application));
            Locator.Register<IDispatcherService>(new DispatcherService());
            Locator.Register<ILicenseService>(new LicenseService());
            Locator.Register<IEventAggregator>(Events);
            MapsServices.Locator = Locator;
        }

        public ServiceLocator Locator { get; } = new ServiceLocator();
        public SimulatedMicroscope Microscope { get; } = new SimulatedMicroscope();
        public DialogService Dialogs { get; }
        public ApplicationService Application { get; }
        public SystemLockService Lock { get; } = new SystemLockService();
        public LayersManagerService Layers { get; } = new LayersManagerService();
        public SelectionService Selection { get; } = new SelectionService();
        public EventAggregator Events { get; } = new EventAggregator();
    }
}
