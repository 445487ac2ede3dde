/*
 * Builds the plug-in from the host's services: it fetches them from the locator and creates one
 * CryoSettings and one project settings holder. It hands both to the site manager and the view
 * models, so all of them share the same settings objects. The site manager is reached only through
 * the viewer context menu, and the plug-in passes itself to it as the descriptor. On every project
 * change the holder gets fresh project settings, so a new project starts unlocked.
 */
using Maps.Licensing.Interfaces;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels.Messaging;
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Rendario.Applications.Perseus.Plugin.Cryo.ViewModels;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;

namespace Rendario.Applications.Perseus.Plugin.Cryo
{
    /// <summary>
    /// The class the host application loads: it takes the host's services, creates the plug-in's
    /// settings and site manager, and the view models the host shows.
    /// </summary>
    public class CryoPlugin : IPluginDescriptor
    {
        public CryoPlugin(IServiceLocator serviceLocator)
        {
            // No microscope in the offline viewer: the manager is then null.
            ISemManager semManager = serviceLocator.GetService<ISemManager>();
            IDialogService dialogService = serviceLocator.GetService<IDialogService>();
            IApplicationService applicationService = serviceLocator.GetService<IApplicationService>();
            ISystemLockService systemLockService = serviceLocator.GetService<ISystemLockService>();
            IDispatcherService dispatcherService = serviceLocator.GetService<IDispatcherService>();

            CryoSettings = new CryoSettings();
            ProjectSettingsHolder = new CryoProjectSettingsHolder { ProjectSettings = new CryoProjectSettings() };
            // Replacing the object, rather than changing it, raises the holder's
            // ProjectSettingsChanged.
            applicationService.CurrentProjectChanged += (sender, e) => ProjectSettingsHolder.ProjectSettings = new CryoProjectSettings();
            SiteManager siteManager = new SiteManager(ProjectSettingsHolder, CryoSettings, semManager, applicationService, systemLockService, serviceLocator.GetService<IDataStorageService>(), dispatcherService, serviceLocator, this);

            MainMenu = new MainMenuViewModel(CryoSettings, semManager, dialogService);
            // The offline-viewer flag is read once, here.
            Toolbar = new ToolbarViewModel(serviceLocator.GetService<IEventAggregator>(), serviceLocator.GetService<ILicenseService>(), CryoSettings, applicationService.IsOfflineViewer);
            MicroscopeSettings = new MicroscopeSettingsViewModel(CryoSettings, dialogService);
            ViewerContextMenu = new ViewerContextMenuViewModel(applicationService, siteManager, CryoSettings, serviceLocator.GetService<ILayersManagerService>(), serviceLocator.GetService<ISelectionService>(), dialogService, systemLockService, dispatcherService, semManager, ProjectSettingsHolder);
        }

        /// <summary>
        /// The example host prints this name at start.
        /// </summary>
        public string Name => "Cryo";

        public CryoSettings CryoSettings { get; }

        public CryoProjectSettingsHolder ProjectSettingsHolder { get; }

        public MainMenuViewModel MainMenu { get; }

        public ToolbarViewModel Toolbar { get; }

        public MicroscopeSettingsViewModel MicroscopeSettings { get; }

        public ViewerContextMenuViewModel ViewerContextMenu { get; }
    }
}
