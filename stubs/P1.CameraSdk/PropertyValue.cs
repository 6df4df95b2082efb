// Stand-in for the camera device SDK (P1.CameraSdk), which can't be had here: property values and
// the ids of the properties the program reads and writes.
using System.Globalization;

namespace P1.CameraSdk
{
    public sealed class PropertyValue
    {
        public PropertyValue(double number)
        {
            Number = number;
        }

        public double Number { get; }

        public override string ToString()
        {
            return Number.ToString(CultureInfo.InvariantCulture);
        }
    }

    public sealed class PropertyRange
    {
        public PropertyRange(double minimum, double maximum, double step)
        {
            Minimum = minimum;
            Maximum = maximum;
            Step = step;
        }

        public double Minimum { get; }
        public double Maximum { get; }
        public double Step { get; }
    }

    public static class PropertyIds
    {
        /// <summary>In EV.</summary>
        public const uint ExposureCompensation = 1004;
        /// <summary>1 when the shutter is released by the hardware trigger input, else 0.</summary>
        public const uint HardwareTrigger = 3000;
        /// <summary>Focus lens encoder position the motor drives to.</summary>
        public const uint FocusEncoderTarget = 3100;
        public const uint FocusEncoderPosition = 3101;
        /// <summary>Focus distance in metres of the current encoder target.</summary>
        public const uint FocusDistance = 3102;
    }
}
