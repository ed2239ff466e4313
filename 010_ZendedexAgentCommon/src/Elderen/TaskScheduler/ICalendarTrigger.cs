namespace Elderen.TaskScheduler
{
    /// <summary>
    /// Marks triggers whose runs follow the calendar and are resolved in-process.
    /// </summary>
    public interface ICalendarTrigger
    {
    }
}
