/*
 * Provides the cryo plugin's main-menu view model. When a microscope manager is present, the
 * constructor registers a CryoPositionConstraint with the stage, built from SiteManager's safe
 * tilt and Z. The GIS command unsets the sample plane and links Z to working distance on a
 * background task behind a progress dialog. It then keeps the user in a dialog loop until the
 * deposition is finished or cancelled and the needle is confirmed retracted. Finally it unlinks
 * and restores the sample plane.
 */
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Maps.Common.Services;
using Maps.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using System.Threading;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{

    public class MainMenuViewModel : ViewModelBase
    {
        readonly CryoSettings cryoSettings;
        readonly ISemManager semManager;
        readonly IDialogService dialogService;

        /// <summary>
        /// Stays null when the constructor receives no semManager.
        /// </summary>
        CryoPositionConstraint positionConstraint;

        #region Command members

        ICommand gisCommand;

        #endregion
        #region Constructors 

        public MainMenuViewModel(CryoSettings cryoSettings, ISemManager semManager, IDialogService dialogService)
        {
            this.cryoSettings = cryoSettings;
            this.semManager = semManager;
            this.dialogService = dialogService;
            // A null semManager is accepted; GisCommandEnabled and Gis both check for it before
            // using the stage.
            if (semManager != null)
            {
                // Add a custom position constraint for eucentric height so that the table can't get damaged
                positionConstraint = new CryoPositionConstraint(semManager, SiteManager.SafeTilt, SiteManager.SafeZ);
                semManager.Stage.AddPositionConstraint(positionConstraint);
            }
        }

        #endregion

        #region Commands
        
        /// <summary>
        /// Created on first access and reused afterwards.
        /// </summary>
        public ICommand GisCommand
        {
            get
            {
                if (gisCommand == null)
                    gisCommand = new RelayCommand((param) => Gis());
                return gisCommand;
            }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// False when there is no manager or stage, or when the stage reports a link-agnostic
        /// coordinate system.
        /// </summary>
        public bool GisCommandEnabled
        {
            get
            {
                return
                    semManager != null &&
                    semManager.Stage != null &&
                    !semManager.Stage.IsCoordinateSystemLinkAgnostic;
            }
        }

        /// <summary>
        /// Slot for GisCommand fired when a user clicks on the menu
        /// </summary>
        private async void Gis()
        {
            // Check sem manager
            if (semManager == null || semManager.Stage == null)
            {
                dialogService.ShowMessage("Error", "Microscope is not connected. Please try again later.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                return;
            }

            // Progress dialog
            var workingDlg = MapsServices.GetService<IDialogFactoryService>()
                .CreateProgressDialog("GIS Deposition", "Starting live imaging");
            workingDlg.IsCancelVisible = false;
            workingDlg.ShowDialog();

            // UnsetSamplePlane runs before linking; the catch block calls RestoreSamplePlane to
            // undo it when either call fails.
            try
            {
                // Link to FWD
                await System.Threading.Tasks.Task.Run(() =>
                {
                    semManager.Stage.UnsetSamplePlane();
                    semManager.Stage.LinkZWDIfUnlinked();
                });
            }
            catch (Exception exc)
            {
                Log.WriteException("Exception thrown while trying to link FWD.", "Developer2", "Cryo.MainMenuViewModel", exc);
                semManager.Stage.RestoreSamplePlane();
                dialogService.ShowMessage("Cannot link FWD", "This is neccessary to safely insert GIS needle. Please check XTUI for errors and try again.", MessageDialog.ButtonPreset.Ok, MessageDialog.DialogIcon.Error);
                return;
            }
            finally
            {
                // Runs on success and on failure, so the progress dialog is closed before the
                // error message appears and before the early return.
                workingDlg.Close();
            }

            // Need to sleep a bit to prevent annoying dialog boxes
            await System.Threading.Tasks.Task.Run(() => System.Threading.Thread.Sleep(200));

            // Ready for deposition
            bool cancel = false;
            // Ok on the first prompt ends the round. Cancel followed by Yes also ends it, while
            // Cancel followed by No repeats the prompt. An ending round then asks to confirm
            // needle retraction, and any answer but Ok sends the user back to the start.
            do
            {
                if (this.dialogService.ShowMessage("GIS Deposition", "Please use XTUI to go to deposition position, insert GIS needle, and do the deposition. When finished, retract the needle and press OK.", MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.Information) != MessageDialog.Result.Ok)
                {
                    if (this.dialogService.ShowMessage("GIS Deposition", "Do you want to cancel the deposition operation?", MessageDialog.ButtonPreset.YesNo, MessageDialog.DialogIcon.Warning) == MessageDialog.Result.Yes)
                        cancel = true;
                    else
                        cancel = false;
                }
                else
                    cancel = true;
                if (cancel)
                    if (this.dialogService.ShowMessage("GIS Deposition", "Please make sure that GIS needle has been retracted.", MessageDialog.ButtonPreset.OkCancel, MessageDialog.DialogIcon.Information) != MessageDialog.Result.Ok)
                        cancel = false;
            }
            while (!cancel);
            // Reached only after the loop exits, undoing the Z link and the sample-plane change
            // made before deposition.
            semManager.Stage.UnlinkZWDIfLinked();
            semManager.Stage.RestoreSamplePlane();
        }

        #endregion
        
    }
}
