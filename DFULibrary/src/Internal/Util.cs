using System;

namespace DFULibrary.Internal
{
    internal static class Util
    {
        public static int MIN(int a, int b)
        {
            return Math.Min(a, b);
        }

        /// <summary>
        /// Rounds to the nearest int, halves away from zero.
        /// </summary>
        public static int Round(double value)
        {
            return (int)Math.Round(value, MidpointRounding.AwayFromZero);
        }
    }
}
