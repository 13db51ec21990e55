// Stand-in for BepInEx's AcceptableValueBase and AcceptableValueRange<T>: a setting's allowed range,
// values outside it clamped to its ends.
using System;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);

        internal abstract string Describe();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min;
        private readonly T _max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Null bounds aren't checked here, while BepInEx throws an ArgumentNullException for
            // either one.
            if (minValue.CompareTo(maxValue) > 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            _min = minValue;
            _max = maxValue;
        }

        internal override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0)
            {
                return _min;
            }
            return _max.CompareTo(value) < 0 ? _max : value;
        }

        internal override string Describe()
        {
            return "Acceptable value range: From " + ValueText.Write(_min) + " to " + ValueText.Write(_max);
        }
    }
}
