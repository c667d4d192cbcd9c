using System;

namespace DFULibrary
{
    /// <summary>
    /// Milliseconds come from local wall-clock time, so a clock change can move deadlines built
    /// from this value.
    /// </summary>
    public static class Time
    {
        /// <summary>
        /// Returns the current Date Time + Time in milliseconds
        /// </summary>
        /// <returns> Time in millisenconds </returns>
        public static long Now_ms()
        {
            return(DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond);
        }

    }
}
