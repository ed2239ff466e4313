using System;

namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Days of the week; bit n is System.DayOfWeek n.
    /// </summary>
    [Flags]
    public enum DaysOfTheWeek : short
    {
        Sunday = 0x1,
        Monday = 0x2,
        Tuesday = 0x4,
        Wednesday = 0x8,
        Thursday = 0x10,
        Friday = 0x20,
        Saturday = 0x40,
        AllDays = 0x7F
    }
}
