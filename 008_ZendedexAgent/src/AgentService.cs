/*
 * Starts the service's hosted parts and then the agent controller, and stops them in the opposite
 * order. Each hosted factory is created and started separately, so one that fails is logged and
 * skipped while the others still run. Stop hands off the list of started parts before stopping
 * them, so a second Stop finds none.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elderen;
using Elderen.Diagnostics;
using Unity;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.Service;

namespace Zendedex.Agent
{
    /// <summary>
    /// The agent service: starts every named <see cref="IAgentHostedFactory"/> export's part and
    /// the <see cref="AgentController"/> with its agents, and stops them again.
    /// </summary>
    [Export(typeof(IAgentService))]
    public sealed class AgentService : IAgentService
    {
        private IHostedObject _controller;
        private List<IAgentHosted> _hosted = new List<IAgentHosted>();

        public void Start()
        {
            foreach (var factory in ServiceLocation.DefaultUnityContainer.ResolveAll<IAgentHostedFactory>())
            {
                try
                {
                    var hosted = factory.Create();
                    hosted.Start();
                    // Added only after Start succeeds, so a part whose Start threw is never
                    // stopped.
                    _hosted.Add(hosted);
                    Logger.Info("Started \"{0}\".", hosted.GetType().Name);
                }
                catch (Exception ex)
                {
                    // Logged and swallowed; the remaining factories and the controller still
                    // start.
                    Logger.Exception(ex, "Error starting the part of \"{0}\".", factory.GetType().Name);
                }
            }

            // Started after all hosted parts, so those are already running when the controller and
            // its agents start.
            _controller = (IHostedObject)ServiceLocation.Resolve<IAgentController>();
            _controller.Start();
        }

        public void Stop()
        {
            // Does nothing when Start never reached the controller.
            _controller?.Stop();
            var hosted = _hosted;
            // Swapped before stopping, so a repeated Stop sees an empty list and stops nothing
            // twice.
            _hosted = new List<IAgentHosted>();
            // Every part is signalled before any is waited on, so each Stop(5000) begins after all
            // parts were asked to stop.
            hosted.ForEach(h => h.RequestStop());
            foreach (var h in hosted)
            {
                try
                {
                    // Each part gets up to 5000 ms; an exception is logged and the next part is
                    // still stopped.
                    h.Stop(5000);
                    Logger.Info("Stopped \"{0}\".", h.GetType().Name);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, "Error stopping \"{0}\".", h.GetType().Name);
                }
            }
        }
    }
}
