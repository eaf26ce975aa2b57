// Stand-in for the maker's converters and attributes: a property's attribute names the converter that turns the
// camera's text into the property's value.
using System;
using System.Globalization;
using SoldeNia.Core.Models;
using SoldeNiaTools.Enums;

namespace SoldeNiaTools.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ConverterAttribute : Attribute
    {
        public ConverterAttribute(Type converter) => Converter = converter;

        public Type Converter { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class PropertyConverterAttribute : Attribute
    {
        public PropertyConverterAttribute(Type converter) => Converter = converter;

        public Type Converter { get; }
    }
}

namespace SoldeNiaTools.Settings
{
    /// <summary>Marks a property that the settings service keeps between sessions.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class SavableAttribute : Attribute
    {
    }
}

namespace SoldeNiaTools.Converters
{
    public interface IConverter
    {
        object Convert(string value);
    }

    public class StringToLensType : IConverter
    {
        public object Convert(string value) => Enum.TryParse(value, true, out LensType lens) ? lens : LensType.Unknown;
    }

    /// <summary>A format's name or number, such as "UHD4K" or "128".</summary>
    public class StringToVideoFormat : IConverter
    {
        public object Convert(string value) => (VideoFormat)Enum.Parse(typeof(VideoFormat), value, true);
    }

    public class StringToTimeSpan : IConverter
    {
        public object Convert(string value) => TimeSpan.Parse(value, CultureInfo.InvariantCulture);
    }

    /// <summary>An exposure time in nanoseconds, as the camera gives it, to 1/n of a second and back.</summary>
    public class FractionToNanoSeconds : IConverter
    {
        public object Convert(string value) => new Fraction(1, (int)Math.Round(1e9 / double.Parse(value, CultureInfo.InvariantCulture)));

        public static long ToNanoSeconds(Fraction fraction) => 1_000_000_000L * fraction.Numerator / fraction.Denominator;
    }
}

namespace SoldeNiaTools.Extras.Models
{
    public class StrobeStateConverter : Converters.IConverter
    {
        public object Convert(string value) => (StrobeStates)Enum.Parse(typeof(StrobeStates), value, true);
    }
}
