/*
 * Provides the settings page for the cryo plugin, working on its own copies of the CryoSettings
 * values. ImportSettings copies the stored values into the properties and clears the dirty flag.
 * Each property setter that sees a change marks the page dirty, which raises AreSettingsChanged.
 * Apply writes the values back and reports whether the Enabled flag changed. The color and
 * directory commands open dialogs and assign a result only when the user confirms.
 */
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Maps.Plugins.Interfaces;
using MessageDialog = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using System;
using System.Windows;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{
    public class MicroscopeSettingsViewModel : ViewModelBase, ISettings
    {
        readonly CryoSettings cryoSettings;
        readonly IDialogService dialogService;

        private Color defaultSiteColor;
        private string leicaImportDefaultDirectory;
        private bool isDirty;
        private string watchedDirectory;
        private bool watchActive;
        private bool cryoIsEnabled;

        public MicroscopeSettingsViewModel(CryoSettings cryoSettings, IDialogService dialogService)
        {
            this.cryoSettings = cryoSettings;
            this.dialogService = dialogService;
        }

        /// <summary>
        /// Returns the starting color on any non-Ok result; the PickSiteColorCommand lambda assigns
        /// it back, and the setter's equality check then leaves IsDirty untouched.
        /// </summary>
        private Color PickColor(Color initialColor)
        {
            ColorPromptResults result = dialogService.PromptForColor(initialColor);
            if (result.Result == MessageDialog.Result.Ok)
            {
                return result.Color;
            }
            else
            {
                return initialColor;
            }
        }

        private void BrowseWatchedDirectory()
        {
            // The prompt starts at the current value, and the property changes only on Ok, through
            // its setter, which marks the page dirty.
            DirectoryPromptResults result = dialogService.PromptForDirectory(WatchedDirectory, "Browse for directory that should be watched for new data.", false, Environment.SpecialFolder.MyComputer);
            if (result.Result == MessageDialog.Result.Ok)
            {
                WatchedDirectory = result.SelectedPath;
            }
        }

        private void BrowseLeicaDirectory()
        {
            DirectoryPromptResults result = dialogService.PromptForDirectory(LeicaImportDefaultDirectory, "Browse for directory that should be default for the Leica Import toolbar button.", true, Environment.SpecialFolder.MyComputer);
            if (result.Result == MessageDialog.Result.Ok)
            {
                LeicaImportDefaultDirectory = result.SelectedPath;
            }
        }

        public ApplySettingsResult Apply()
        {
            // Compared before Enabled is overwritten below, e.g. stored false and edited true
            // gives RebootRequired; moving this line after the assignment would always report
            // Successful.
            ApplySettingsResult result = cryoSettings.Enabled != CryoIsEnabled ? ApplySettingsResult.RebootRequired : ApplySettingsResult.Successful;
            cryoSettings.WatchActive = WatchActive;
            cryoSettings.WatchedDirectory = WatchedDirectory;
            cryoSettings.DefaultSiteColor = DefaultSiteColor;
            cryoSettings.LeicaImportDefaultDirectory = LeicaImportDefaultDirectory;
            cryoSettings.Enabled = CryoIsEnabled;
            // Clearing the flag also raises AreSettingsChanged through the IsDirty setter.
            IsDirty = false;
            return result;
        }

        public void ImportSettings()
        {
            WatchActive = cryoSettings.WatchActive;
            WatchedDirectory = cryoSettings.WatchedDirectory;
            DefaultSiteColor = cryoSettings.DefaultSiteColor;
            LeicaImportDefaultDirectory = cryoSettings.LeicaImportDefaultDirectory;
            CryoIsEnabled = cryoSettings.Enabled;
            IsDirty = false;
            // The assignments above set IsDirty whenever an imported value differs, so it has to
            // be cleared after them. IsRebootRequired is reset here but not set by Apply.
            IsRebootRequired = false;
        }

        /// <summary>
        /// Intentionally empty; the view model reloads only through ImportSettings.
        /// </summary>
        public void RefreshSettings()
        {
        }
        
        public Color DefaultSiteColor
        {
            get
            {
                return defaultSiteColor;
            }

            set
            {
                if (defaultSiteColor != value)
                {
                    defaultSiteColor = value;
                    IsDirty = true;
                    OnPropertyChanged("DefaultSiteColor");
                }
            }
        }

        public string LeicaImportDefaultDirectory
        {
            get
            {
                return leicaImportDefaultDirectory;
            }

            set
            {
                if (leicaImportDefaultDirectory!=value)
                {
                    leicaImportDefaultDirectory = value;
                    IsDirty = true;
                    OnPropertyChanged("LeicaImportDefaultDirectory");
                }
            }
        }

        public event EventHandler AreSettingsChanged;

        private void OnAreSettingsChanged()
        {
            AreSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        public bool IsDirty
        {
            get
            {
                return isDirty;
            }

            // No equality check, so every assignment, including false to false, raises
            // AreSettingsChanged; no PropertyChanged is raised for IsDirty.
            private set
            {
                isDirty = value;
                OnAreSettingsChanged();
            }
        }

        public string WatchedDirectory
        {
            get
            {
                return watchedDirectory;
            }

            set
            {
                if (watchedDirectory != value)
                {
                    watchedDirectory = value;
                    IsDirty = true;
                    OnPropertyChanged("WatchedDirectory");
                }
            }
        }

        public bool WatchActive
        {
            get
            {
                return watchActive;
            }

            set
            {
                if (watchActive != value)
                {
                    watchActive = value;
                    IsDirty = true;
                    OnPropertyChanged("WatchActive");
                }
            }
        }

        public bool CryoIsEnabled
        {
            get
            {
                return cryoIsEnabled;
            }

            set
            {
                if (cryoIsEnabled != value)
                {
                    cryoIsEnabled = value;
                    IsDirty = true;
                    OnPropertyChanged("CryoIsEnabled");
                }
            }
        }

        System.Windows.Input.ICommand pickSiteColorCommand;
        System.Windows.Input.ICommand browseWatchedDirectoryCommand;
        System.Windows.Input.ICommand browseLeicaDirectoryCommand;

        public System.Windows.Input.ICommand PickSiteColorCommand
        {
            get
            {
                // Created on first access. Picking a color routes the result through the
                // DefaultSiteColor setter, so dirty tracking applies.
                return pickSiteColorCommand ?? (pickSiteColorCommand = new RelayCommand((param) => DefaultSiteColor = PickColor(DefaultSiteColor)));
            }
        }

        public System.Windows.Input.ICommand BrowseWatchedDirectoryCommand
        {
            get
            {
                return browseWatchedDirectoryCommand ?? (browseWatchedDirectoryCommand = new RelayCommand((param) => BrowseWatchedDirectory()));
            }
        }

        public System.Windows.Input.ICommand BrowseLeicaDirectoryCommand
        {
            get
            {
                return browseLeicaDirectoryCommand ?? (browseLeicaDirectoryCommand = new RelayCommand((param) => BrowseLeicaDirectory()));
            }
        }

        /// <summary>
        /// Every value is accepted; nothing is validated before Apply.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// A plain auto-property that only ImportSettings and outside callers change.
        /// </summary>
        public bool IsRebootRequired
        {           
            get; 
            set;
        }
    }
}
