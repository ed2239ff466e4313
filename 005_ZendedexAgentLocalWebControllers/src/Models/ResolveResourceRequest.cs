/*
 * JSON body for resolving a resource; its properties match, in order, the parameters of
 * ILocalControl.ResolveResource after the agent id.
 */
using System;

namespace Zendedex.Agent.LocalWeb.Models
{
	/// <summary>The body of <c>GET api/resources/Resolve</c>.</summary>
	public sealed class ResolveResourceRequest
	{
		public Guid ResourceTypeId { get; set; }

		public Guid ResourceTypeKeyId { get; set; }

		public string[] KeyValues { get; set; }

		public bool MatchDerivedTypes { get; set; }

		public bool CreateResource { get; set; }

		public string NewResourceName { get; set; }

		public string NewResourceDescription { get; set; }
	}
}
