// Stands in for WiimoteLib and a Wiimote: the report types, the state a report carries and
// the event arguments.
using System;

namespace WiimoteLib
{
    /// <summary>
    /// What a Wiimote is asked to send in each report.
    /// </summary>
    public enum InputReport
    {
        IRAccel,
        IRExtensionAccel
    }

    /// <summary>
    /// A 2D point with float coordinates.
    /// </summary>
    public struct PointF
    {
        public float X;
        public float Y;
    }

    /// <summary>
    /// A 3D point with float coordinates.
    /// </summary>
    public struct Point3F
    {
        public float X;
        public float Y;
        public float Z;
    }

    /// <summary>
    /// One IR point seen by the camera; Position is normalised to 0..1.
    /// </summary>
    public struct IRSensor
    {
        public bool Found;
        public PointF Position;
    }

    /// <summary>
    /// The 4 IR points of one report.
    /// </summary>
    public class IRState
    {
        public IRSensor[] IRSensors = new IRSensor[4];
    }

    /// <summary>
    /// The accelerometer reading of one report.
    /// </summary>
    public class AccelState
    {
        public Point3F Values;
    }

    /// <summary>
    /// Everything one report carries.
    /// </summary>
    public class WiimoteState
    {
        public IRState IRState = new IRState();
        public AccelState AccelState = new AccelState();
    }

    /// <summary>
    /// Raised with each report.
    /// </summary>
    public class WiimoteChangedEventArgs : EventArgs
    {
        public WiimoteState WiimoteState;

        public WiimoteChangedEventArgs(WiimoteState state)
        {
            WiimoteState = state;
        }
    }

    /// <summary>
    /// Raised when an extension is plugged in or pulled out.
    /// </summary>
    public class WiimoteExtensionChangedEventArgs : EventArgs
    {
        public bool Inserted;

        public WiimoteExtensionChangedEventArgs(bool inserted)
        {
            Inserted = inserted;
        }
    }
}
