using System.Runtime.CompilerServices;
using Makaretu.Dns;

namespace QuabeVo.Agent
{
    /// <summary>
    /// Members the code uses that are in neither net48 nor Polyfill, nor in Makaretu.Dns.Multicast 0.27.
    /// </summary>
    internal static class Compat
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(Array)
        {
            public static void Fill<T>(T[] array, T value, int startIndex, int count)
            {
                for (var index = startIndex; index < startIndex + count; index++) array[index] = value;
            }
        }

        extension(string value)
        {
            public string Replace(string oldValue, string? newValue, StringComparison comparisonType)
            {
                var result = new System.Text.StringBuilder();
                var start = 0;
                int found;
                while ((found = value.IndexOf(oldValue, start, comparisonType)) >= 0)
                {
                    result.Append(value, start, found - start).Append(newValue);
                    start = found + oldValue.Length;
                }
                return result.Append(value, start, value.Length - start).ToString();
            }
        }

        /// <summary>
        /// Mono's WinForms has no placeholder; the text is kept with the box so it can be read back.
        /// </summary>
        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : "";
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value);
                }
            }
        }

        public static void Announce(this ServiceDiscovery discovery, ServiceProfile profile, int repeat)
        {
            for (var index = 0; index < repeat; index++) discovery.Announce(profile);
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Gives the compiler the slice of an array that a range expression such as a[x..] asks for.
    /// </summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
