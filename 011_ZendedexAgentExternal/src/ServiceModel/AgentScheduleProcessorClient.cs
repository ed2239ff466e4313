/*
 * Sends due-schedule notifications to the local agent service as an HTTP POST carrying the
 * schedule id and run flag in the query string, then turns a failed status into an exception
 * through the base class.
 */
using Elderen;
using Elderen.Data.Contracts.Agent.ClientItems;
using System.Net.Http;
using System.Net.Security;
using System;
using Zendedex.Agent.Common.TaskScheduler;
using System.Globalization;

namespace Zendedex.Agent.External.ServiceModel
{
	/// <summary>
	/// The agent scheduler client
	/// </summary>
	public sealed class AgentScheduleProcessorClient : AgentServiceClientBase, IScheduleProcessor
	{
		#region Constructor

		public AgentScheduleProcessorClient(Uri serviceUri, string sharedSecret)
			: base(serviceUri, sharedSecret)
		{
		}

		#endregion

		/// <summary>
		/// Only the contract's ItemId is forwarded; its other fields are not sent.
		/// </summary>
		public void ProcessScheduleDue(RemoteScheduledClientCommandContract contract, bool recordRun) => ProcessScheduleDue(contract.ItemId, recordRun);

		public void ProcessScheduleDue(Guid scheduleId, bool recordRun)
		{
			var handler = new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = ValidateServerCertificate
			};

			using var client = new HttpClient(handler);

			var uri = ServiceUri.AbsoluteUri + string.Format(CultureInfo.InvariantCulture, "?scheduleId={0}&recordRun={1}", scheduleId, recordRun);

			var request = new HttpRequestMessage(HttpMethod.Post, uri);
			request.Headers.Add(SharedHeaderName, SharedSecret);
			request.Content = BuildJSONContent(string.Empty);

			var response = client.SendAsync(request).Result;
			ProcessResponse(response);
		}
	}
}
