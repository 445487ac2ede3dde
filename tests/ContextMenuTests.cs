using System.IO;
using System.Linq;
using Maps.Host;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Xunit;
using static Cryo.Tests.TestHost;

namespace Cryo.Tests
{
    public class ContextMenuTests
    {
        [Fact]
        public void SiteHerePlacesAColouredSelectedLamellaAtTheClickedPoint()
        {
            var host = new TestHost();
            host.Stage.MoveToMechanical(this, new Position(R: Deg(15)));

            // The X and Y assertions expect the click to be read as metres: 0.001 becomes 1000 µm
            // and 0.002 becomes 2000 µm, compared to three decimal places.
            var site = host.PlaceSite("0.001;0.002");

            var layer = host.Layers.CreatedLayers.Single();
            Assert.Equal("Lamella", layer.Name);
            Assert.Equal(1000, site.MappingPosition.X.Value.Micrometers, 3);
            Assert.Equal(2000, site.MappingPosition.Y.Value.Micrometers, 3);
            Assert.Equal(Deg(15), site.MappingPosition.R);
            var colour = host.Plugin.CryoSettings.DefaultSiteColor;
            // The settings colour is rebuilt from its A, R, G and B channels as a
            // System.Drawing.Color so that it can be compared with the layer's colour type.
            Assert.Equal(System.Drawing.Color.FromArgb(colour.A, colour.R, colour.G, colour.B), layer.Color);
            Assert.Same(layer, host.Selection.CurrentLayer);
        }

        [Fact]
        public void SiteHereWithAnUnreadablePointShowsTheUnexpectedErrorAndAddsNothing()
        {
            var host = new TestHost();

            // One string has unreadable numbers and the other has a single coordinate. Checking
            // inside the loop makes the second click also prove that nothing was added.
            foreach (string click in new[] { "x;y", "0.001" })
            {
                host.Plugin.ViewerContextMenu.SiteHereCommand.Execute(click);

                Assert.Equal("Unexpected error: Cannot calculate stage coordinates for given position.", host.LastShown);
                Assert.Empty(host.Layers.CreatedLayers);
            }
        }

        [Fact]
        public void SiteOnFovPlacesASiteAtTheStagePositionWhileTheMicroscopeAnswers()
        {
            var host = new TestHost();
            var stagePosition = new Position(Mm(1), Mm(2), Mm(3), Deg(4), Deg(5));

            // All five axes of the stage position must reach the site unchanged.
            Assert.Equal(stagePosition, host.SiteAtStage(stagePosition).MappingPosition);

            host.Microscope.IsConnected = false;
            // Execute is called directly, past CanExecute, so the command itself must handle the
            // disconnected microscope. The single layer left is the one from the connected call
            // above.
            host.Plugin.ViewerContextMenu.SiteOnFOVCommand.Execute(null);
            Assert.Equal("Error 'Error': Cannot read stage coordinates from microscope.", host.LastShown);
            Assert.Single(host.Layers.CreatedLayers);
        }

        [Fact]
        public void CommandsFollowConnectionSystemLockAndProjectLock()
        {
            var host = new TestHost();
            var here = host.Plugin.ViewerContextMenu.SiteHereCommand;
            var onFov = host.Plugin.ViewerContextMenu.SiteOnFOVCommand;
            Assert.True(onFov.CanExecute(null));

            host.Microscope.IsConnected = false;
            Assert.False(onFov.CanExecute(null));
            host.Microscope.IsConnected = true;
            host.Lock.IsLocked = true;
            Assert.False(onFov.CanExecute(null));
            // The system lock blocks only the stage command; placing a site at a clicked point
            // stays allowed.
            Assert.True(here.CanExecute(null));
            host.Lock.IsLocked = false;
            Assert.True(onFov.CanExecute(null));

            // A locked project blocks both commands, even with the microscope connected and the
            // system unlocked.
            host.Plugin.ProjectSettingsHolder.ProjectSettings = new CryoProjectSettings { IsLocked = true };
            Assert.False(onFov.CanExecute(null));
            Assert.False(here.CanExecute(null));

            // Another project comes with fresh, unlocked settings.
            host.Application.CurrentProject = new Project(Path.GetTempPath());
            Assert.True(onFov.CanExecute(null));
            Assert.True(here.CanExecute(null));
        }
    }
}
