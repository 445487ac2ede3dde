/*
 * Checks how a site records its mapping, eucentric and lamella positions from the simulated stage,
 * how it drives back to them and how the guided eucentric dialog behaves. Tests place a site, move
 * the stage with MoveToMechanical and run the site's commands. Drives and dialog steps complete
 * after Execute returns, so AwaitMoves counts stage moves and then waits for a condition such as
 * the expected working distance. In the five-value positions the fifth value is the tilt AT.
 * Dialog results come from answers queued on host.Dialogs or from CustomContentHandler, which
 * receives the dialog's view model.
 */
using System;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Cryo.ViewModels;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Xunit;
using static Cryo.Tests.TestHost;

namespace Cryo.Tests
{
    public class PositionTests
    {
        /// <summary>
        /// Reads the text of the timeline note at the given index; the newest entry sits at index
        /// 0.
        /// </summary>
        private static string Note(SiteViewModel site, int index) => ((SiteTimelineNoteViewModel)site.TimelineItems[index]).Note;

        [Fact]
        public void MappingPositionSetFromStageKeepsItsTiltAndIsDrivenBackToWithItsWorkingDistance()
        {
            var host = new TestHost();
            // The site is placed at a tilt of 5°, and setting the mapping position from the stage
            // keeps that tilt. From the stage's 4, 5, 6 mm and 7° the result ends in 5°, not the
            // stage's 0°.
            var site = host.SiteAtStage(new Position(Mm(1), Mm(2), Mm(3), Deg(0), Deg(5)));
            host.Stage.MoveToMechanical(this, new Position(Mm(4), Mm(5), Mm(6), Deg(7), Deg(0)));
            host.Stage.SetWD(SemBeamType.EBeam, Mm(8));

            site.SetStageAsMappingCommand.Execute(null);

            Assert.Equal(new Position(Mm(4), Mm(5), Mm(6), Deg(7), Deg(5)), site.MappingPosition);
            Assert.Equal("Mapping position has been updated from tool.", Note(site, 0));
            host.Stage.MoveToMechanical(this, new Position(Mm(0), Mm(0), Mm(0), Deg(0), Deg(0)));
            host.Stage.SetWD(SemBeamType.EBeam, Mm(5));
            // Driving back must make one stage move and restore the EBeam working distance of 8 mm
            // recorded with the mapping position, replacing the 5 mm set just before.
            host.AwaitMoves(1, () => site.DriveToMappingCommand.Execute(null), () => host.Stage.GetWD(SemBeamType.EBeam) == Mm(8));
            Assert.Equal(site.MappingPosition, host.Stage.CurrentMechanicalPosition);
        }

        [Fact]
        public void DriveThatTheSafetyConstraintRefusesShowsTheTarget()
        {
            var host = new TestHost();
            // Worked case: the site is placed at AT 35° and the stage then goes to Z 11 mm. The
            // mapping position therefore becomes Z 11 mm with AT 35°, which the constraint
            // refuses, so the drive must name that target in its error and leave AT at 0°.
            var site = host.SiteAtStage(new Position(Mm(1), Mm(2), Mm(3), Deg(0), Deg(35)));
            host.Stage.MoveToMechanical(this, new Position(Mm(1), Mm(2), Mm(11), Deg(0), Deg(0)));
            site.SetStageAsMappingCommand.Execute(null);

            site.DriveToMappingCommand.Execute(null);

            Until(() => host.LastShown == "Critical 'Error': Cannot move stage to " + site.MappingPosition);
            Assert.Equal(Deg(0), host.Stage.CurrentMechanicalPosition.AT);
        }

        [Fact]
        public void EucentricPositionSetFromStageDropsTheTiltAndIsDrivenToAtTheCurrentTilt()
        {
            var host = new TestHost();
            var site = host.PlaceSite();
            host.Stage.MoveToMechanical(this, new Position(Mm(1), Mm(2), Mm(3), Deg(4), Deg(10)));
            host.Stage.SetWD(SemBeamType.EBeam, Mm(6.5));

            site.SetStageAsEucentricCommand.Execute(null);

            // The stored eucentric position has only four values, with the stage's 10° tilt
            // dropped. The drive then uses the current tilt, here 20°, and restores the 6.5 mm
            // EBeam working distance.
            Assert.Equal(new Position(Mm(1), Mm(2), Mm(3), Deg(4)), site.EucentricPosition);
            Assert.Equal("Eucentric position has been set from tool.", Note(site, 0));
            host.Stage.MoveToMechanical(this, new Position(Mm(0), Mm(0), Mm(0), Deg(0), Deg(20)));
            host.Stage.SetWD(SemBeamType.EBeam, Mm(7));
            host.AwaitMoves(1, () => site.DriveToEucentricCommand.Execute(null), () => host.Stage.GetWD(SemBeamType.EBeam) == Mm(6.5));
            Assert.Equal(new Position(Mm(1), Mm(2), Mm(3), Deg(4), Deg(20)), host.Stage.CurrentMechanicalPosition);

            // The connection drops before the drive reads the current tilt.
            host.Microscope.IsConnected = false;
            site.DriveToEucentricCommand.Execute(null);
            // With the microscope disconnected, the drive must fail with the critical error naming
            // the eucentric position.
            Until(() => host.LastShown == "Critical 'Error': Cannot move stage to " + site.EucentricPosition);
        }

        /// <summary>Answers OK to the centring; in the dialog, tilts by one step, re-centres Y and calculates.</summary>
        private static void Calculate(TestHost host, SiteViewModel site, int tiltMoves, Length yShift)
        {
            host.Dialogs.Answer(MessageDialog.Result.Ok);
            // This is the move count the drive to the start position will reach, taken before the
            // command runs so the handler can wait for that drive before tilting.
            int driven = host.Moves + 1;
            host.Dialogs.CustomContentHandler = content =>
            {
                var dialog = (FindEucentricPosViewModel)content;
                // The drive to the start position comes first.
                Until(() => host.Moves >= driven);
                // Runs one tilt step and waits for its tiltMoves stage moves and for tilting to be
                // enabled again.
                host.AwaitMoves(tiltMoves, () => dialog.TiltCommand.Execute("1"), () => dialog.TiltEnabled);
                // Shifts Y by yShift from its current value as the re-centring, which adds one
                // more move.
                host.Stage.MoveToMechanical(host, new Position(Y: host.Stage.CurrentMechanicalPosition.Y.Value + yShift));
                dialog.CalculateEucentricCommand.Execute(null);
            };
            // The total is one drive to the start, plus tiltMoves for the tilt, plus one for the Y
            // shift.
            host.AwaitMoves(1 + tiltMoves + 1, () => site.CalculateEucentricCommand.Execute(null));
        }

        [Fact]
        public void GuidedCalculationStoresThePositionAndAClampedWorkingDistanceThenRefinesIt()
        {
            var host = new TestHost();
            var site = host.SiteAtStage(new Position(Mm(1), Mm(2), Mm(5), Deg(0), Deg(0)));

            // The feature sits 0.5 mm / sin 10° above the stage Z; the WD would shift by as much, beyond 1 mm.
            Calculate(host, site, 2, Mm(0.5));

            // Worked value: sin 10° ≈ 0.17365, so the eucentric Z is 5 + 0.5 / 0.17365 ≈ 7.8794
            // mm, checked to six decimal places.
            Assert.Equal(5 + 0.5 / Math.Sin(Math.PI / 18), site.EucentricPosition.Z.Value.Micrometers / 1000, 6);
            // Apart from the calculated Z, X and Y stay at the site's 1 and 2 mm and the fourth
            // value stays at 0°.
            Assert.Equal(new Position(Mm(1), Mm(2), site.EucentricPosition.Z, Deg(0)), site.EucentricPosition);
            Assert.Equal("Eucentric position has been calculated.", Note(site, 0));
            // The WD shift of about 2.88 mm is clamped, so the drive sets the EBeam WD exactly 1
            // mm below EucentricWD.
            host.AwaitMoves(1, () => site.DriveToEucentricCommand.Execute(null), () => host.Stage.GetWD(SemBeamType.EBeam) == host.Stage.EucentricWD - Mm(1));

            // A second calculation, with one tilt move and no Y shift on a site that already has a
            // eucentric position, is recorded as a refinement.
            Calculate(host, site, 1, Mm(0));

            Assert.Equal("Eucentric position has been refined.", Note(site, 0));
        }

        [Fact]
        public void CancelAtCentringChangesNothing()
        {
            var host = new TestHost();
            var site = host.PlaceSite();
            host.Dialogs.CustomContentHandler = content => Assert.Fail("the dialog opened");

            // No answer is queued for the centring prompt, which this test treats as a cancel. One
            // stage move is still awaited, and afterwards no position and no timeline entry may
            // exist.
            host.AwaitMoves(1, () => site.CalculateEucentricCommand.Execute(null));

            Assert.False(site.EucentricPositionSet);
            Assert.Empty(site.TimelineItems);
        }

        [Fact]
        public void EucentricDialogEnablesCalculationPastOneDegreeNeverWhileLockedAndTiltsAgainAfterARefusal()
        {
            var host = new TestHost();
            var site = host.PlaceSite();
            host.Dialogs.Answer(MessageDialog.Result.Ok);
            host.Dialogs.CustomContentHandler = content =>
            {
                var dialog = (FindEucentricPosViewModel)content;
                Assert.False(dialog.CalculateEnabled);
                // 0.8° is under the one-degree threshold and −2° is past it, so the threshold
                // applies to the size of the tilt in either direction.
                host.Stage.MoveToMechanical(this, new Position(AT: Deg(0.8)));
                Assert.False(dialog.CalculateEnabled);
                host.Stage.MoveToMechanical(this, new Position(AT: Deg(-2)));
                Assert.True(dialog.CalculateEnabled);
                // Locking disables both calculation and tilting; unlocking enables calculation
                // again.
                host.Lock.IsLocked = true;
                Assert.False(dialog.CalculateEnabled);
                Assert.False(dialog.TiltEnabled);
                host.Lock.IsLocked = false;
                Assert.True(dialog.CalculateEnabled);

                // At Z 11 mm and AT 25°, one tilt step of 10° would reach 35°, beyond the 30°
                // allowed above 10 mm. The tilt must therefore be refused, its error shown and AT
                // kept at 25°.
                host.Stage.MoveToMechanical(this, new Position(Z: Mm(11), AT: Deg(25)));
                dialog.TiltCommand.Execute("1");
                Until(() => dialog.TiltEnabled);
                Assert.Equal("Error 'Error': Cannot tilt stage.", host.LastShown);
                Assert.Equal(Deg(25), host.Stage.CurrentMechanicalPosition.AT);
            };

            // Only the drive to the start position moves the stage; the handler never calculates,
            // so the dialog is logged closed with no position set.
            host.AwaitMoves(1, () => site.CalculateEucentricCommand.Execute(null));

            Assert.Contains("Dialog 'Eucentric Position' closed", host.Dialogs.Shown);
            Assert.False(site.EucentricPositionSet);
        }

        [Fact]
        public void EucentricDialogCompensatesATiltAndStaysOpenWhenTheCalculationFails()
        {
            var host = new TestHost();
            var site = host.SiteAtStage(new Position(Mm(1), Mm(2), Mm(5), Deg(0), Deg(0)));
            // The EBeam WD is set 100 µm above EucentricWD, and the Y and Z shifts asserted below
            // follow from that offset.
            host.Stage.SetWD(SemBeamType.EBeam, host.Stage.EucentricWD + Length.FromMicrometers(100));
            host.Dialogs.Answer(MessageDialog.Result.Ok);
            host.Dialogs.CustomContentHandler = content =>
            {
                var dialog = (FindEucentricPosViewModel)content;
                dialog.CalculateEucentricCommand.Execute(null);
                Assert.Equal("Error 'Error': Cannot calculate eucentric position. Please try to tilt stage again and move to lamella site.", host.LastShown);
                // Calculating before any tilt fails with an error and leaves the dialog open, so
                // the handler can still tilt.
                Assert.False(dialog.IsClosing);

                host.AwaitMoves(2, () => dialog.TiltCommand.Execute("1"), () => dialog.TiltEnabled);
            };

            // Three moves are expected: the drive to the start, plus the two moves of the single
            // tilt step.
            host.AwaitMoves(3, () => site.CalculateEucentricCommand.Execute(null));

            Position stage = host.Stage.CurrentMechanicalPosition;
            // Worked values: at AT 10° the 100 µm offset gives Y + 100 × sin 10° ≈ +17.3648 µm and
            // Z − 100 × (1 − cos 10°) ≈ −1.5192 µm, checked to three decimals.
            Assert.Equal(Deg(10), stage.AT);
            Assert.Equal(2000 + 17.3648, stage.Y.Value.Micrometers, 3);
            Assert.Equal(5000 - 1.5192, stage.Z.Value.Micrometers, 3);
            Assert.False(site.EucentricPositionSet);
        }

        [Fact]
        public void LamellaPositionSetFromStageKeepsTheTiltGivesTheMillingAngleAndIsDrivenTo()
        {
            var host = new TestHost();
            var site = host.PlaceSite();
            // Before a lamella position is set, the milling angle reads Not Set.
            Assert.Equal("Not Set", site.MillingAngleInfo);
            var lamella = new Position(Mm(1), Mm(2), Mm(3), Deg(4), Deg(12));
            host.Stage.MoveToMechanical(this, lamella);
            host.Stage.SetWD(SemBeamType.IBeam, Mm(16));

            site.SetStageAsLamellaCommand.Execute(null);

            Assert.Equal(lamella, site.LamellaPosition);
            Assert.Equal("Lamella milling angle has been set from tool.", Note(site, 0));
            // With lamella AT 12° and no sample plane set, the angle reads 50.0°; a sample plane
            // tilt of 7° then lowers it by that tilt to 43.0°. The expected strings use
            // ToString("F1"), so they carry the current culture's decimal separator.
            Assert.Equal(50.0.ToString("F1") + "°", site.MillingAngleInfo);
            host.Stage.IsSamplePlaneSet = true;
            host.Stage.SamplePlaneTilt = Deg(7);
            Assert.Equal(43.0.ToString("F1") + "°", site.MillingAngleInfo);
            host.Stage.MoveToMechanical(this, new Position(Mm(0), Mm(0), Mm(0), Deg(0), Deg(0)));
            host.Stage.SetWD(SemBeamType.IBeam, Mm(15));
            // The drive must make one move back to the full lamella position, tilt included, and
            // restore the 16 mm IBeam working distance.
            host.AwaitMoves(1, () => site.DriveToLamellaCommand.Execute(null), () => host.Stage.GetWD(SemBeamType.IBeam) == Mm(16));
            Assert.Equal(lamella, host.Stage.CurrentMechanicalPosition);
        }
    }
}
