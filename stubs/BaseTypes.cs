// Stand-in for the host application's base types: lengths, angles, stage positions, points and the closing contract.
using System;
using System.Globalization;
using System.Linq;

namespace Rendario.Applications.Perseus.Base.Types
{
    /// <summary>A length in metres; Empty has no value and equals no real length.</summary>
    public struct Length
    {
        private readonly double? meters;

        private Length(double? meters)
        {
            this.meters = meters;
        }

        public static Length Empty => new Length(null);
        public static Length FromMeters(double meters) => new Length(meters);
        public static Length FromMicrometers(double micrometers) => new Length(micrometers / 1e6);
        public double Micrometers => meters.Value * 1e6;

        public static Length operator +(Length left, Length right) => new Length(left.meters + right.meters);
        public static Length operator -(Length left, Length right) => new Length(left.meters - right.meters);
        public static bool operator <(Length left, Length right) => left.meters < right.meters;
        public static bool operator >(Length left, Length right) => left.meters > right.meters;
        public static bool operator ==(Length left, Length right) => left.meters == right.meters;
        public static bool operator !=(Length left, Length right) => left.meters != right.meters;
        public override bool Equals(object obj) => obj is Length other && this == other;
        public override int GetHashCode() => meters.GetHashCode();
        public override string ToString() => meters.HasValue ? (meters.Value * 1000).ToString("0.######", CultureInfo.InvariantCulture) + " mm" : "empty";
    }

    /// <summary>An angle in degrees; Empty has no value.</summary>
    public struct Angle
    {
        private readonly double? degrees;

        private Angle(double? degrees)
        {
            this.degrees = degrees;
        }

        public static Angle Empty => new Angle(null);
        public static Angle FromDegrees(double degrees) => new Angle(degrees);
        public double Degrees => degrees.Value;

        public static bool operator ==(Angle left, Angle right) => left.degrees == right.degrees;
        public static bool operator !=(Angle left, Angle right) => left.degrees != right.degrees;
        public override bool Equals(object obj) => obj is Angle other && this == other;
        public override int GetHashCode() => degrees.GetHashCode();
        public override string ToString() => degrees.HasValue ? degrees.Value.ToString("0.###", CultureInfo.InvariantCulture) + "°" : "empty";
    }

    /// <summary>A stage position; every axis may be left unset.</summary>
    public struct Position
    {
        public Position(Length? X = null, Length? Y = null, Length? Z = null, Angle? R = null, Angle? AT = null, Angle? BT = null)
        {
            // The simulated stage has no second tilt axis, so BT is not kept.
            this.X = X;
            this.Y = Y;
            this.Z = Z;
            this.R = R;
            this.AT = AT;
        }

        public Position(Length x, Length y, Angle r) : this(x, y, null, r)
        {
        }

        public Length? X { get; }
        public Length? Y { get; }
        public Length? Z { get; }
        public Angle? R { get; }
        public Angle? AT { get; }
        public bool IsEmpty => !X.HasValue && !Y.HasValue && !Z.HasValue && !R.HasValue && !AT.HasValue;

        public static bool operator ==(Position left, Position right) =>
            left.X == right.X && left.Y == right.Y && left.Z == right.Z && left.R == right.R && left.AT == right.AT;
        public static bool operator !=(Position left, Position right) => !(left == right);
        public override bool Equals(object obj) => obj is Position other && this == other;
        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ R.GetHashCode() ^ AT.GetHashCode();

        public override string ToString()
        {
            string[] axes = { Axis("X", X), Axis("Y", Y), Axis("Z", Z), Axis("R", R), Axis("AT", AT) };
            return IsEmpty ? "empty" : string.Join(", ", axes.Where(axis => axis != null));
        }

        private static string Axis(string name, object value) => value == null ? null : name + " " + value;
    }
}

namespace Rendario.Applications.Perseus.Types
{
    public struct PointD
    {
        public PointD(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
    }
}

namespace Rendario.Applications.Perseus.Base.Interfaces
{
    /// <summary>Content of a dialog that can close itself: it raises Closing, and the dialog calls SetClosed.</summary>
    public interface IClosing
    {
        bool IsClosing { get; }
        event EventHandler Closing;
        void SetClosed();
    }
}
