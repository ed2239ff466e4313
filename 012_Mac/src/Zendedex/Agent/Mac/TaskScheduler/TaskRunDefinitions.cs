/*
 * Keeps an ordered list of run definitions, each holding an optional start, period and random
 * delay. Create builds a list with one entry. Set replaces every entry with a single new one, and
 * Add appends without checking for duplicates.
 */
using System;
using System.Collections.Generic;

namespace Zendedex.Agent.Mac.TaskScheduler
{
    public class TaskRunDefinitions
    {
        private IList<TaskRunDefinition> defs;

        public IList<TaskRunDefinition> Definitions
        {
            // The list is created on first access, so Definitions never returns null.
            get { return defs ?? (defs = new List<TaskRunDefinition>()); }
        }

        public static TaskRunDefinitions Create(DateTime? start, TimeSpan? period = null, TimeSpan? randomDelay = null)
        {
            var value = new TaskRunDefinitions();
            value.Set(start, period, randomDelay);
            return value;
        }

        public void Set(DateTime? start, TimeSpan? period = null, TimeSpan? randomDelay = null)
        {
            // Clearing first means Set always leaves exactly one definition.
            Clear();
            Add(start, period, randomDelay);
        }

        public void Add(DateTime? start, TimeSpan? period = null, TimeSpan? randomDelay = null)
        {
            Definitions.Add(new TaskRunDefinition
            {
                Start = start,
                Period = period,
                RandomDelay = randomDelay
            });
        }

        public void Clear()
        {
            Definitions.Clear();
        }

    }
}
