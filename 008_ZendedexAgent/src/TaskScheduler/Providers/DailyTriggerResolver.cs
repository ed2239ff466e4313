/*
 * Exports the library's daily resolver, unchanged, as the provider ResolveTrigger looks up for
 * DailyTrigger.
 */
using Elderen.TaskScheduler;
using Elderen.TaskScheduler.Providers;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.TaskScheduler.Providers
{
    [Export(typeof(ICalendarTriggerResolutionProvider<DailyTrigger>))]
    public class DailyTriggerResolver: Elderen.TaskScheduler.Providers.DailyTriggerResolver
	{ }
}
