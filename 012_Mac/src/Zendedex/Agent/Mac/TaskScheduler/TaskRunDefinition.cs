/*
 * Holds one run's optional start time, repeat period and random delay.
 */
using System;

namespace Zendedex.Agent.Mac.TaskScheduler
{
    public class TaskRunDefinition
    {
        public DateTime? Start { get; set; }

        public TimeSpan? Period { get; set; }
       
        public TimeSpan? RandomDelay { get; set; }

    }
}
