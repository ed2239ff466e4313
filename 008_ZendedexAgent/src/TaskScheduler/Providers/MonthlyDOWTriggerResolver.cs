/*
 * Exports the library's monthly day-of-week resolver, unchanged, as the provider for
 * MonthlyDOWTrigger.
 */
using Elderen.TaskScheduler;
using Elderen.TaskScheduler.Providers;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.TaskScheduler.Providers
{
    [Export(typeof(ICalendarTriggerResolutionProvider<MonthlyDOWTrigger>))]
	public class MonthlyDOWTriggerResolver : Elderen.TaskScheduler.Providers.MonthlyDOWTriggerResolver
	{}
}
