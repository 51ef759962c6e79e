// Stand-in for the VintaSoft WPF TWAIN SDK, which no registry here serves: resolutions, ranges and
// capability value containers.
using System;
using System.Linq;

namespace Vintasoft.WpfTwain
{
    /// <summary>
    /// A horizontal and vertical resolution.
    /// </summary>
    public class Resolution : IEquatable<Resolution>
    {
        public Resolution(float x, float y) : this(x, y, UnitOfMeasure.Inch)
        {
        }

        public Resolution(float x, float y, UnitOfMeasure unit)
        {
            XResolution = x;
            YResolution = y;
            UnitOfMeasure = unit;
        }

        public float XResolution { get; }

        public float YResolution { get; }

        public UnitOfMeasure UnitOfMeasure { get; }

        public float GetXResolutionInDpi()
        {
            return ToDpi(XResolution);
        }

        public float GetYResolutionInDpi()
        {
            return ToDpi(YResolution);
        }

        private float ToDpi(float value)
        {
            return UnitOfMeasure == UnitOfMeasure.Centimeter ? value * 2.54f : value;
        }

        public bool Equals(Resolution other)
        {
            return other != null && XResolution == other.XResolution &&
                YResolution == other.YResolution && UnitOfMeasure == other.UnitOfMeasure;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Resolution);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(XResolution, YResolution, UnitOfMeasure);
        }

        public override string ToString()
        {
            return string.Format("{0}x{1} {2}", XResolution, YResolution, UnitOfMeasure);
        }
    }

    /// <summary>
    /// A range of values with a step size.
    /// </summary>
    public class Range<T> where T : IConvertible
    {
        public Range(T minValue, T maxValue, T stepSize)
        {
            MinValue = minValue;
            MaxValue = maxValue;
            StepSize = stepSize;
        }

        public T MinValue { get; }

        public T MaxValue { get; }

        public T StepSize { get; }

        /// <summary>
        /// Whether the value lies within the bounds on a step counted from the minimum.
        /// </summary>
        public bool Contains(T value)
        {
            double v = Convert.ToDouble(value);
            double min = Convert.ToDouble(MinValue);
            double step = Convert.ToDouble(StepSize);
            if (v < min || v > Convert.ToDouble(MaxValue))
                return false;
            if (step <= 0)
                return true;
            double steps = (v - min) / step;
            return Math.Abs(steps - Math.Round(steps)) < 1e-4;
        }
    }

    /// <summary>
    /// The values of a device capability.
    /// </summary>
    public class TwainValueContainerBase
    {
        private readonly Array m_values;

        public TwainValueContainerBase(TwainValueContainerType containerType, Array values)
        {
            ContainerType = containerType;
            m_values = values;
        }

        public TwainValueContainerType ContainerType { get; }

        public Array GetAsArray()
        {
            return m_values;
        }

        public Array GetAsEnumArray()
        {
            return m_values;
        }

        public float[] GetAsFloatArray()
        {
            return m_values.Cast<object>().Select(Convert.ToSingle).ToArray();
        }

        public float GetAsFloat()
        {
            return Convert.ToSingle(m_values.GetValue(0));
        }

        public bool GetAsBool()
        {
            return Convert.ToBoolean(m_values.GetValue(0));
        }

        public ushort GetAsUInt16()
        {
            return Convert.ToUInt16(m_values.GetValue(0));
        }
    }

    /// <summary>
    /// A device capability whose values form a range; it holds no list of values.
    /// </summary>
    public class TwainRangeValueContainer : TwainValueContainerBase
    {
        private readonly Range<float> m_range;

        public TwainRangeValueContainer(Range<float> range)
            : base(TwainValueContainerType.Range, Array.Empty<float>())
        {
            m_range = range;
        }

        public Range<float> GetAsRangeOfFloatValues()
        {
            return m_range;
        }
    }
}
