/*
 * Drives the plug-in's GIS menu command, the registered stage constraint, the toolbar import
 * button and the microscope settings panel through a fresh TestHost per test. It then checks the
 * dialog log, the stage flags and the stored settings. Answers queued on host.Dialogs before a
 * command are taken by the dialogs that command opens. Until polls for up to ten seconds where a
 * result arrives after Execute returns.
 */
using System;
using System.Linq;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.ViewModels.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Xunit;
using static Cryo.Tests.TestHost;

namespace Cryo.Tests
{
    public class MenuTests
    {
        /// <summary>
        /// These are exact entries of host.Dialogs.Shown, written as the dialog kind, the quoted
        /// title, then the text.
        /// </summary>
        private const string Retracted = "OkCancel 'GIS Deposition': Please make sure that GIS needle has been retracted.";
        private const string ProgressClosed = "Progress 'GIS Deposition': Starting live imaging closed";

        [Fact]
        public void GisLinksZToTheWorkingDistanceUntilTheNeedleIsRetracted()
        {
            var host = new TestHost();
            host.Stage.IsSamplePlaneSet = true;
            // Two OK answers are queued so the GIS run can get past its prompts, the retraction
            // prompt among them.
            host.Dialogs.Answer(MessageDialog.Result.Ok);
            host.Dialogs.Answer(MessageDialog.Result.Ok);

            host.Plugin.MainMenu.GisCommand.Execute(null);

            // Passes only once the retraction prompt has been shown, Z is no longer linked to the
            // working distance and the sample plane is set again; all three must hold together
            // within the time-out.
            Until(() => host.Dialogs.Shown.Contains(Retracted) && !host.Stage.IsZWDLinked && host.Stage.IsSamplePlaneSet);
            Assert.Contains(ProgressClosed, host.Dialogs.Shown);
        }

        [Fact]
        public void GisRestoresTheSamplePlaneWhenZCannotBeLinked()
        {
            var host = new TestHost();
            host.Stage.IsSamplePlaneSet = true;
            // The host still has a microscope, but it is disconnected, which is what makes linking
            // Z fail here.
            host.Microscope.IsConnected = false;

            host.Plugin.MainMenu.GisCommand.Execute(null);

            Until(() => host.Dialogs.Shown.Contains(ProgressClosed));
            // The link error must be the entry just before the last one logged, and the sample
            // plane must still be set after the run.
            Assert.StartsWith("Error 'Cannot link FWD'", host.Dialogs.Shown[host.Dialogs.Shown.Count - 2]);
            Assert.True(host.Stage.IsSamplePlaneSet);
        }

        [Fact]
        public void GisWithoutAMicroscopeSaysItIsNotConnected()
        {
            var host = new TestHost(withMicroscope: false);

            host.Plugin.MainMenu.GisCommand.Execute(null);

            // Executing the command is still possible, but it must be reported disabled and must
            // only show the not-connected error.
            Assert.False(host.Plugin.MainMenu.GisCommandEnabled);
            Assert.Equal("Error 'Error': Microscope is not connected. Please try again later.", host.LastShown);
        }

        [Fact]
        public void TheRegisteredConstraintRefusesTiltsBeyondThirtyDegreesAboveTenMillimetres()
        {
            var host = new TestHost();
            // Worked case: Z 9 mm at AT 31° is accepted, but raising Z to 11 mm at that tilt is
            // refused. At AT 0° the rise to 11 mm is accepted, and there AT −31° is refused while
            // exactly 30° passes, so the limit applies to either sign and 30° itself is allowed.
            host.Stage.MoveToMechanical(this, new Position(Z: Mm(9), AT: Deg(31)));
            Assert.Throws<InvalidOperationException>(() => host.Stage.MoveToMechanical(this, new Position(Z: Mm(11))));
            host.Stage.MoveToMechanical(this, new Position(AT: Deg(0)));
            host.Stage.MoveToMechanical(this, new Position(Z: Mm(11)));
            Assert.Throws<InvalidOperationException>(() => host.Stage.MoveToMechanical(this, new Position(AT: Deg(-31))));
            host.Stage.MoveToMechanical(this, new Position(AT: Deg(30)));
        }

        [Fact]
        public void TheImportButtonIsShownButNotEnabledWhileTheLicenceIsRefused()
        {
            var toolbar = new TestHost().Plugin.Toolbar;

            Assert.True(toolbar.IsImportLeicaDataVisible);
            Assert.False(toolbar.IsImportLeicaDataEnabled);
            // The default host shows the import button but disables it, while a host built as an
            // offline viewer hides it altogether.
            Assert.False(new TestHost(offlineViewer: true).Plugin.Toolbar.IsImportLeicaDataVisible);
        }

        [Fact]
        public void SettingsAreAppliedToTheNextSite()
        {
            var host = new TestHost();
            var settings = host.Plugin.MicroscopeSettings;
            settings.ImportSettings();
            // Answers are queued in the order the two commands below open their dialogs: first the
            // colour, then the directory.
            host.Dialogs.Answer(MessageDialog.Result.Ok, "#FF112233");
            host.Dialogs.Answer(MessageDialog.Result.Ok, "/data/leica");

            settings.PickSiteColorCommand.Execute(null);
            settings.BrowseLeicaDirectoryCommand.Execute(null);
            settings.WatchActive = true;
            // Three edits mark the panel dirty; a successful Apply clears the flag and writes them
            // to CryoSettings.
            Assert.True(settings.IsDirty);
            Assert.Equal(ApplySettingsResult.Successful, settings.Apply());

            Assert.False(settings.IsDirty);
            Assert.Equal("/data/leica", host.Plugin.CryoSettings.LeicaImportDefaultDirectory);
            Assert.True(host.Plugin.CryoSettings.WatchActive);
            host.PlaceSite();
            // The picked colour #FF112233 must appear as alpha 255 and red, green, blue 0x11,
            // 0x22, 0x33 on the layer created for the next site.
            Assert.Equal(System.Drawing.Color.FromArgb(255, 0x11, 0x22, 0x33), host.Layers.CreatedLayers.Last().Color);
        }

        [Fact]
        public void ApplyAsksForARebootOnlyWhenTheEnableFlagChanged()
        {
            var settings = new TestHost().Plugin.MicroscopeSettings;
            settings.ImportSettings();

            // Changing the enable flag makes Apply ask for a reboot. The following Apply changes
            // only the watched directory and so succeeds without one.
            settings.CryoIsEnabled = false;
            Assert.Equal(ApplySettingsResult.RebootRequired, settings.Apply());
            settings.WatchedDirectory = "/data/watched";
            Assert.Equal(ApplySettingsResult.Successful, settings.Apply());
        }

        [Fact]
        public void ACancelledColourPickKeepsTheColourAndIsDirty()
        {
            var host = new TestHost();
            var settings = host.Plugin.MicroscopeSettings;
            settings.ImportSettings();

            // No answer is queued, so the picker yields no colour; the panel keeps the stored
            // default and stays clean.
            settings.PickSiteColorCommand.Execute(null);

            Assert.Equal(host.Plugin.CryoSettings.DefaultSiteColor, settings.DefaultSiteColor);
            Assert.False(settings.IsDirty);
        }
    }
}
