// Stand-in for the microscope (a device): a plain simulation of its manager, stage and stage calculator.
using System;
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.SEM.Interoperability
{
    public enum SemBeamType { EBeam, ELECTRON = EBeam, IBeam }

    public interface ISemManager
    {
        SimulatedStage Stage { get; }
        bool IsConnected { get; }
        event EventHandler IsConnectedChanged;
        Position CurrentStagePosition { get; }
        void MoveTo(object sender, Position stagePosition);
    }

    public interface ISemStageState
    {
        Position MechanicalPosition { get; }
    }

    public interface IPositionConstraint
    {
        bool IsAllowed(Position mechanicalTarget);
    }

    public class StagePositionChangedEventArgs : EventArgs
    {
    }

    /// <summary>The simulated microscope: connected at start, with one stage.</summary>
    public class SimulatedMicroscope : ISemManager
    {
        private bool isConnected = true;

        public SimulatedMicroscope()
        {
            Stage = new SimulatedStage(this);
        }

        public SimulatedStage Stage { get; }

        public bool IsConnected
        {
            get { return isConnected; }
            set
            {
                isConnected = value;
                IsConnectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler IsConnectedChanged;

        public Position CurrentStagePosition => Stage.CurrentMechanicalPosition;

        // Stage and mechanical coordinates coincide in the simulation.
        public void MoveTo(object sender, Position stagePosition) => Stage.MoveToMechanical(sender, stagePosition);
    }

    /// <summary>
    /// The simulated stage: a move fills the axes the target leaves unset, asks every constraint
    /// first and throws without moving when one refuses.
    /// </summary>
    public class SimulatedStage
    {
        private readonly SimulatedMicroscope microscope;
        private readonly List<IPositionConstraint> constraints = new List<IPositionConstraint>();
        private readonly Dictionary<SemBeamType, Length> workingDistances = new Dictionary<SemBeamType, Length>
        {
            { SemBeamType.EBeam, Length.FromMicrometers(7000) },
            { SemBeamType.IBeam, Length.FromMicrometers(16500) },
        };
        private bool isSamplePlaneSet;
        private bool isSamplePlaneUnset;

        public SimulatedStage(SimulatedMicroscope microscope)
        {
            this.microscope = microscope;
            StageCalculator = new StageCalculator(this);
        }

        public event EventHandler<StagePositionChangedEventArgs> CurrentMechanicalPositionChanged;

        private Position currentMechanicalPosition = new Position(Length.FromMeters(0), Length.FromMeters(0), Length.FromMeters(0), Angle.FromDegrees(0), Angle.FromDegrees(0));

        /// <summary>Reading it asks the microscope, so it throws while the microscope is disconnected.</summary>
        public Position CurrentMechanicalPosition
        {
            get
            {
                ThrowIfDisconnected();
                return currentMechanicalPosition;
            }
            private set { currentMechanicalPosition = value; }
        }
        public StageCalculator StageCalculator { get; }
        public Length EucentricWD { get; set; } = Length.FromMicrometers(7000);
        public bool IsCoordinateSystemLinkAgnostic { get; set; }
        public bool IsZWDLinked { get; private set; }
        public Angle SamplePlaneTilt { get; set; } = Angle.FromDegrees(0);

        public bool IsSamplePlaneSet
        {
            get { return isSamplePlaneSet && !isSamplePlaneUnset; }
            set { isSamplePlaneSet = value; }
        }

        public void MoveToMechanical(object sender, Position target)
        {
            // Reading the current position refuses the move while disconnected.
            lock (constraints)
            {
                Position current = CurrentMechanicalPosition;
                Position filled = new Position(target.X ?? current.X, target.Y ?? current.Y, target.Z ?? current.Z, target.R ?? current.R, target.AT ?? current.AT);
                if (constraints.Any(constraint => !constraint.IsAllowed(target)))
                {
                    throw new InvalidOperationException("A position constraint refuses the move to " + filled);
                }
                CurrentMechanicalPosition = filled;
            }
            CurrentMechanicalPositionChanged?.Invoke(this, new StagePositionChangedEventArgs());
        }

        /// <summary>Moves by the given shift; the constraints see the absolute result.</summary>
        public void MoveByInWorld(object sender, Position shift)
        {
            Position current = CurrentMechanicalPosition;
            MoveToMechanical(sender, new Position(current.X + shift.X ?? current.X, current.Y + shift.Y ?? current.Y, current.Z + shift.Z ?? current.Z, current.R, current.AT));
        }

        public Length GetWD(SemBeamType beam) => workingDistances[beam];
        public void SetWD(SemBeamType beam, Length wd) => workingDistances[beam] = wd;
        public void AddPositionConstraint(IPositionConstraint constraint) => constraints.Add(constraint);
        public void UnsetSamplePlane() => isSamplePlaneUnset = true;
        public void RestoreSamplePlane() => isSamplePlaneUnset = false;
        public void UnlinkZWDIfLinked() => IsZWDLinked = false;
        public Position StageToMechanical(Position position) => position;
        public Position MechanicalToStage(Position position) => position;

        public void LinkZWDIfUnlinked()
        {
            ThrowIfDisconnected();
            IsZWDLinked = true;
        }

        private void ThrowIfDisconnected()
        {
            if (!microscope.IsConnected)
            {
                throw new InvalidOperationException("The microscope is not connected.");
            }
        }
    }

    /// <summary>Takes stage snapshots and finds the eucentric height from two of them at different tilts.</summary>
    public class StageCalculator
    {
        private readonly SimulatedStage stage;

        public StageCalculator(SimulatedStage stage)
        {
            this.stage = stage;
        }

        public ISemStageState GetStageState() => new StageState(stage.CurrentMechanicalPosition);

        /// <summary>
        /// A feature above the tilt axis drifts in Y by its height times sin AT, and the user
        /// re-centred it by moving Y, so the height is the Y shift over the change of sin AT.
        /// </summary>
        public Position CalculateEucentricPosition(IEnumerable<ISemStageState> stageStates)
        {
            List<Position> positions = stageStates.Select(state => state.MechanicalPosition).ToList();
            if (positions.Count < 2 || Math.Abs(positions.Last().AT.Value.Degrees - positions[0].AT.Value.Degrees) < 1e-6)
            {
                throw new InvalidOperationException("Two stage states at different tilts are needed.");
            }
            Position first = positions[0];
            Position last = positions.Last();
            double sinChange = Math.Sin(last.AT.Value.Degrees * Math.PI / 180) - Math.Sin(first.AT.Value.Degrees * Math.PI / 180);
            Length height = Length.FromMicrometers((last.Y.Value - first.Y.Value).Micrometers / sinChange);
            return new Position(first.X, first.Y, first.Z.Value + height, first.R);
        }

        private class StageState : ISemStageState
        {
            public StageState(Position mechanicalPosition)
            {
                MechanicalPosition = mechanicalPosition;
            }

            public Position MechanicalPosition { get; }
        }
    }
}
