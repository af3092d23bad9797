using System;

namespace Ixdalin.Licensing.Utility
{
    /// <summary>
    /// Turns the day offsets that activation keys carry into dates.
    /// </summary>
    public static class DateConverter
    {
        private static readonly DateTime Epoch = new DateTime(2000, 1, 1);

        /// <summary>
        /// The first day no offset reaches; a key without end date (offset 0) lasts until then.
        /// </summary>
        public static readonly DateTime DateLimit = Epoch.AddDays(short.MaxValue);

        public static DateTime Convert(long offset)
        {
            return offset == 0 ? DateLimit : Epoch.AddDays(offset);
        }
    }
}
