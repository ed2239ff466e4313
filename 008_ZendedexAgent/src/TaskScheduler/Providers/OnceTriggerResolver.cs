/*
 * Exports the library's one-time resolver, unchanged, as the provider ResolveTrigger looks up for
 * OnceTrigger.
 */
using Elderen.TaskScheduler;
using Elderen.TaskScheduler.Providers;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Agent.TaskScheduler.Providers
{
    [Export(typeof(ICalendarTriggerResolutionProvider<OnceTrigger>))]
    public class OnceTriggerResolver: Elderen.TaskScheduler.Providers.OnceTriggerResolver
	{}
}
