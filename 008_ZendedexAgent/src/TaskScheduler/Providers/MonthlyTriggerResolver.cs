/*
 * Exports the library's monthly resolver, unchanged, as the provider ResolveTrigger looks up for
 * MonthlyTrigger.
 */
using Elderen.TaskScheduler;
using Elderen.TaskScheduler.Providers;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.TaskScheduler.Providers
{
    [Export(typeof(ICalendarTriggerResolutionProvider<MonthlyTrigger>))]
	public class MonthlyTriggerResolver : Elderen.TaskScheduler.Providers.MonthlyTriggerResolver
	{}
}
