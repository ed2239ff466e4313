/*
 * Exports the library's weekly resolver, unchanged, as the provider ResolveTrigger looks up for
 * WeeklyTrigger.
 */
using Elderen.TaskScheduler;
using Elderen.TaskScheduler.Providers;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.TaskScheduler.Providers
{
    [Export(typeof(ICalendarTriggerResolutionProvider<WeeklyTrigger>))]
    public class WeeklyTriggerResolver: Elderen.TaskScheduler.Providers.WeeklyTriggerResolver
	{ }
}
