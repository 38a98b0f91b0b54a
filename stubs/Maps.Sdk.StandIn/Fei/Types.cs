// Stand-in for the Fei.Types library of MAPS (units and lengths): only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Fei.Types
{
    [DataContract]
    public class UnitDefinition
    {
        private static readonly List<UnitDefinition> units = new List<UnitDefinition>();

        protected UnitDefinition(string abbreviation, double factor)
        {
            Abbreviation = abbreviation;
            Factor = factor;
            units.Add(this);
        }

        [DataMember]
        public string Abbreviation { get; private set; }

        /// <summary>Size of one unit in the base unit of its kind (metres for lengths).</summary>
        [DataMember]
        public double Factor { get; private set; }

        public static T Find<T>(string abbreviation) where T : UnitDefinition
        {
            return units.OfType<T>().FirstOrDefault(u => string.Equals(u.Abbreviation, abbreviation, StringComparison.OrdinalIgnoreCase));
        }

        public override string ToString() => Abbreviation;
    }

    [DataContract]
    public class LinearUnit : UnitDefinition
    {
        public static readonly LinearUnit Meters = new LinearUnit("m", 1);
        public static readonly LinearUnit Millimeters = new LinearUnit("mm", 1e-3);
        public static readonly LinearUnit Micrometers = new LinearUnit("um", 1e-6);
        public static readonly LinearUnit Nanometers = new LinearUnit("nm", 1e-9);

        private LinearUnit(string abbreviation, double factor) : base(abbreviation, factor)
        {
        }
    }

    public struct Length
    {
        public static readonly Length Empty = new Length();

        private readonly double meters;

        public Length(double value, LinearUnit unit)
        {
            meters = value * unit.Factor;
        }

        public double GetValue(LinearUnit unit) => meters / unit.Factor;

        public static Length operator +(Length a, Length b) => new Length(a.meters + b.meters, LinearUnit.Meters);
        public static Length operator -(Length a, Length b) => new Length(a.meters - b.meters, LinearUnit.Meters);
        public static Length operator *(Length a, double factor) => new Length(a.meters * factor, LinearUnit.Meters);
        public static Length operator *(double factor, Length a) => a * factor;
        public static Length operator /(Length a, double divisor) => new Length(a.meters / divisor, LinearUnit.Meters);
    }

    public struct Point
    {
        public Point(Length x, Length y)
        {
            X = x;
            Y = y;
        }

        public Length X { get; }
        public Length Y { get; }
    }
}
