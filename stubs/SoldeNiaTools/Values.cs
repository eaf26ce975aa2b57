// Stand-in for the maker's value types, enums and extensions: the members that the view models call.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;

namespace SoldeNia.Core.Models
{
    public class Fraction
    {
        public Fraction(int numerator, int denominator) => (Numerator, Denominator) = (numerator, denominator);

        public int Numerator { get; }
        public int Denominator { get; }

        public override string ToString() => $"{Numerator}/{Denominator}";
    }

    /// <summary>A dotted version number, compared part by part.</summary>
    public class SoldeNiaVersion
    {
        readonly Version version;

        SoldeNiaVersion(Version version) => this.version = version;

        public static bool TryParse(string text, out SoldeNiaVersion result)
        {
            result = Version.TryParse(text, out var version) ? new SoldeNiaVersion(version) : null;
            return result != null;
        }

        public static bool operator >(SoldeNiaVersion a, SoldeNiaVersion b) => a?.version > b?.version;
        public static bool operator <(SoldeNiaVersion a, SoldeNiaVersion b) => a?.version < b?.version;

        public override string ToString() => version.ToString();
    }
}

namespace SoldeNiaTools
{
    /// <summary>A dictionary that tells its listeners when an entry is set.</summary>
    public class ObservableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, INotifyCollectionChanged
    {
        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public new TValue this[TKey key]
        {
            get => base[key];
            set
            {
                base[key] = value;
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
            }
        }
    }
}

namespace SoldeNiaTools.Enums
{
    public enum LensType { Unknown, Standard, Wide }

    public enum VideoFormat { HD720 = 32, HD1080 = 64, UHD4K = 128 }

    public enum StrobeStates { Off, On, Triggered }
}

namespace SoldeNiaTools.Extensions
{
    public static class ValueExtensions
    {
        /// <summary>The value nearest to the target; the first of them on a tie.</summary>
        public static int Nearest(this IEnumerable<int> values, int target) => values.OrderBy(value => Math.Abs(value - target)).First();

        public static T Clamp<T>(this T value, T min, T max) where T : IComparable<T> =>
            value.CompareTo(min) < 0 ? min : value.CompareTo(max) > 0 ? max : value;
    }
}

namespace SoldeNiaTools.Extras.Models
{
    public class StreamQuality
    {
        public StreamQuality(Size resolution, int bitrate) => (Resolution, Bitrate) = (resolution, bitrate);

        public Size Resolution { get; }
        public int Bitrate { get; }
    }
}
