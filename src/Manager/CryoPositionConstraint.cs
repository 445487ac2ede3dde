using System;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;

namespace Rendario.Applications.Perseus.Plugin.Cryo.Manager
{
    /// <summary>
    /// Stage safety rule: a tilt beyond the safe tilt (either sign) while Z is above the safe Z is
    /// refused. Axes the target leaves unset are read from the stage's current position.
    /// </summary>
    public class CryoPositionConstraint : IPositionConstraint
    {
        private readonly ISemManager semManager;
        private readonly Angle safeTilt;
        private readonly Length safeZ;

        public CryoPositionConstraint(ISemManager semManager, Angle safeTilt, Length safeZ)
        {
            this.semManager = semManager;
            this.safeTilt = safeTilt;
            this.safeZ = safeZ;
        }

        public bool IsAllowed(Position mechanicalTarget)
        {
            Position current = semManager.Stage.CurrentMechanicalPosition;
            Angle tilt = (mechanicalTarget.AT ?? current.AT).Value;
            Length z = (mechanicalTarget.Z ?? current.Z).Value;
            return !(Math.Abs(tilt.Degrees) > Math.Abs(safeTilt.Degrees) && z > safeZ);
        }
    }
}
