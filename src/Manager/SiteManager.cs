/*
 * Keeps a SiteParameters for each layer, keyed by the layer's Guid and created on first request,
 * and builds each layer's site panel and icon on it. Both view models come through GetParameters,
 * so the panel and the icon of one layer share a single SiteParameters and see the same stored
 * values. The other services are only held and passed on to each new SiteViewModel, and entries
 * are never removed from the map.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Cryo.ViewModels;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;

namespace Rendario.Applications.Perseus.Plugin.Cryo.Manager
{
    /// <summary>
    /// Annotation manager of the site layers: it keeps one SiteParameters per layer and builds the
    /// layer's site panel and icon on them.
    /// </summary>
    public class SiteManager : IAnnotationManager
    {
        /// <summary>
        /// One entry for each layer ever asked for; a layer asked for again reuses its entry,
        /// whichever view model is built first.
        /// </summary>
        private readonly Dictionary<Guid, SiteParameters> siteParameters = new Dictionary<Guid, SiteParameters>();

        private readonly CryoProjectSettingsHolder cryoProjectSettingsHolder;
        private readonly CryoSettings cryoSettings;
        private readonly ISemManager semManager;
        private readonly IApplicationService applicationService;
        private readonly ISystemLockService systemLockService;
        private readonly IDataStorageService dataStorageService;
        private readonly IDispatcherService dispatcherService;
        private readonly IServiceLocator serviceLocator;
        private readonly IPluginDescriptor pluginDescriptor;

        public SiteManager(CryoProjectSettingsHolder cryoProjectSettingsHolder, CryoSettings cryoSettings, ISemManager semManager, IApplicationService applicationService, ISystemLockService systemLockService, IDataStorageService dataStorageService, IDispatcherService dispatcherService, IServiceLocator serviceLocator, IPluginDescriptor pluginDescriptor)
        {
            this.cryoProjectSettingsHolder = cryoProjectSettingsHolder;
            this.cryoSettings = cryoSettings;
            this.semManager = semManager;
            this.applicationService = applicationService;
            this.systemLockService = systemLockService;
            this.dataStorageService = dataStorageService;
            this.dispatcherService = dispatcherService;
            this.serviceLocator = serviceLocator;
            this.pluginDescriptor = pluginDescriptor;
        }

        /// <summary>
        /// Tilt beyond which the stage must stay at or below SafeZ.
        /// </summary>
        public static Angle SafeTilt { get; } = Angle.FromDegrees(30);

        /// <summary>
        /// 10000 µm, that is 10 mm.
        /// </summary>
        public static Length SafeZ { get; } = Length.FromMicrometers(10000);

        public object CreateViewModel(IAnnotationLayer layer)
        {
            // Creates a new view model on every call, but always on the layer's existing
            // parameters.
            return new SiteViewModel(layer, GetParameters(layer), cryoProjectSettingsHolder, cryoSettings, semManager, applicationService, systemLockService, dataStorageService, dispatcherService, serviceLocator, pluginDescriptor);
        }

        public object CreateIconViewModel(IAnnotationLayer layer)
        {
            return new SiteIconViewModel(GetParameters(layer));
        }

        /// <summary>
        /// On first use a layer gets fresh parameters: empty WDs, positions with no axis set,
        /// lamella status NotExecuted and an empty timeline.
        /// </summary>
        private SiteParameters GetParameters(IAnnotationLayer layer)
        {
            if (!siteParameters.TryGetValue(layer.Guid, out SiteParameters parameters))
            {
                parameters = new SiteParameters();
                siteParameters.Add(layer.Guid, parameters);
            }
            return parameters;
        }
    }
}
