using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Maps.Common;
using Maps.Common.EventAggregatorTypes;
using Maps.Licensing.Interfaces;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Messaging;


namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{
    /// <summary>
    /// The View Model for the Cryo Toolbar.
    /// </summary>
    public class ToolbarViewModel
    {

        private readonly ILicenseService licenseService;


        public ToolbarViewModel(IEventAggregator eventAggregator, ILicenseService licenseService, CryoSettings cryoSettings, bool isOfflineViewer)
        {
            this.licenseService = licenseService;

            // Import is hidden in the offline viewer. Whether it is enabled depends separately on
            // the licence in IsImportLeicaDataEnabled.
            IsImportLeicaDataVisible = !isOfflineViewer;

            // The command only publishes a prompt carrying the default directory. The subscriber
            // of LeicaDataImportPrompt does the actual import.
            ImportLeicaDataCommand = new RelayCommand(x =>
            {
                eventAggregator.PublishOnCurrentThread(new LeicaDataImportPrompt(cryoSettings.LeicaImportDefaultDirectory));
            }
            );

        }


        /// <summary>
        /// Defines whether the import button is visible.
        /// </summary>
        public bool IsImportLeicaDataVisible { get; private set; }

        /// <summary>
        /// Import data command.
        /// </summary>
        public RelayCommand ImportLeicaDataCommand { get; set; }

        /// <summary>
        /// Import data command enabled.
        /// </summary>
        public bool IsImportLeicaDataEnabled
        {
            get
            {
                // The licence is queried on every read rather than cached, so the value reflects
                // the licence state at the time of the binding read.
                return licenseService.GetLicense(LicenseOptionName.Cryo).IsActivated;
            }
        }

    }
}
