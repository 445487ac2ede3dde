using System;
using System.IO;
using System.Linq;
using System.Threading;
using Maps.Host;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Cryo;
using Rendario.Applications.Perseus.Plugin.Cryo.ViewModels;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Cryo.Tests
{
    /// <summary>Does the host's part for a test: the stand-ins, registered, and the plug-in on them.</summary>
    internal class TestHost : StandInHost
    {
        public readonly CryoPlugin Plugin;
        private int moves;

        public TestHost(bool withMicroscope = true, bool offlineViewer = false)
            : base(null, TextWriter.Null, withMicroscope, offlineViewer)
        {
            Plugin = new CryoPlugin(Locator);
            Stage.CurrentMechanicalPositionChanged += (sender, e) => Interlocked.Increment(ref moves);
        }

        public SimulatedStage Stage => Microscope.Stage;

        /// <summary>How many times the stage has moved.</summary>
        public int Moves => Volatile.Read(ref moves);

        public string LastShown => Dialogs.Shown.LastOrDefault(line => !line.StartsWith("  -> "));

        /// <summary>Places a site through the context menu and returns its panel.</summary>
        public SiteViewModel PlaceSite(string click = "0.001;0.002")
        {
            Plugin.ViewerContextMenu.SiteHereCommand.Execute(click);
            return Panel();
        }

        /// <summary>Moves the stage, places a site on the field of view and returns its panel.</summary>
        public SiteViewModel SiteAtStage(Position position)
        {
            Stage.MoveToMechanical(this, position);
            Plugin.ViewerContextMenu.SiteOnFOVCommand.Execute(null);
            return Panel();
        }

        /// <summary>The panel of the newest layer, from the layer's annotation manager.</summary>
        public SiteViewModel Panel()
        {
            IAnnotationLayer layer = Layers.CreatedLayers.Last();
            return (SiteViewModel)layer.AnnotationManager.CreateViewModel(layer);
        }

        public SiteIconViewModel Icon()
        {
            IAnnotationLayer layer = Layers.CreatedLayers.Last();
            return (SiteIconViewModel)layer.AnnotationManager.CreateIconViewModel(layer);
        }

        /// <summary>Runs the action and waits, with a time-out, for that many more stage moves and then for the condition.</summary>
        public void AwaitMoves(int moves, Action action, Func<bool> then = null)
        {
            int target = Moves + moves;
            action();
            Until(() => Moves >= target && (then == null || then()));
        }

        public static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, TimeSpan.FromSeconds(10)), "timed out");

        public static Length Mm(double millimeters) => Length.FromMicrometers(millimeters * 1000);

        public static Angle Deg(double degrees) => Angle.FromDegrees(degrees);
    }
}
