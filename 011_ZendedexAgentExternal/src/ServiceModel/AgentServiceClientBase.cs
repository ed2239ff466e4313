namespace Zendedex.Agent.External.ServiceModel
{
	using System.Net.Http;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;
	using System;
	using Newtonsoft.Json;
	using System.Text;
	using Zendedex.Agent.Common.Exceptions;
	using Zendedex.Agent.Common.ServiceModel;
	using Zendedex.Agent.Common.Serialization;
	using Elderen.Diagnostics;

	/// <summary>
	/// A base class for TMS agent service clients.  It handles setup of the necessary TMS agent header.
	/// </summary>
	public abstract class AgentServiceClientBase
	{
		#region Private constants

		/// <summary>
		/// Every request carries the shared secret under this header name.
		/// </summary>
		private const string _sharedHeaderName = "Zendedex-Tms-Shared";

		#endregion

		#region Private fields

		private Uri _serviceUri;
		private string _sharedSecret;

		#endregion

		#region Protected properties
	
		protected string SharedHeaderName => _sharedHeaderName;

		protected Uri ServiceUri => _serviceUri;

		protected string SharedSecret => _sharedSecret;

		#endregion

		#region Constructor

		/// <summary>
		/// Preconditions: a non-null URI and a secret that is not null, empty or whitespace. A
		/// client can never exist without both.
		/// </summary>
		protected AgentServiceClientBase(Uri serviceUri, string sharedSecret)
		{
			_serviceUri = (serviceUri ?? throw new ArgumentNullException("serviceUri"));

			if (string.IsNullOrWhiteSpace(sharedSecret)) throw new ArgumentException("sharedSecret cannot be null, empty, or whitespace", "sharedSecret");

			_sharedSecret = sharedSecret;
		}

		#endregion

		/// <summary>
		/// Represents a group of custom Json serializer settings.
		/// </summary>
		public virtual JsonSerializerSettings Settings
		{
			// A new settings instance is built on each read, so changing one does not affect other
			// requests.
			get
			{
				var settings = new JsonSerializerSettings();
				JsonSerializerConfiguration.Configure(settings);

				return settings;
			}
		}

		/// <summary>
		/// Validates the server certificate; certificates with policy errors are only accepted for the local agent service.
		/// </summary>
		protected static bool ValidateServerCertificate(HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
			=> errors == SslPolicyErrors.None || (request?.RequestUri?.IsLoopback ?? false);

		/// <summary>
		/// Builds a json string content containing properly encoded output for non US character sets as well.
		/// </summary>
		/// <remarks>
		/// This used instead of the <see cref="StringContent"/> which used US ASCII instead of UTF8.
		/// </remarks>
		/// <param name="content">An object to serialize into the string content.</param>
		/// <returns>String content instance containing the serialized object of type T.</returns>
		public StringContent BuildJSONContent(object content) => new StringContent(JsonConvert.SerializeObject(content, this.Settings), Encoding.UTF8, "application/json");

		/// <summary>
		/// relativeUri is appended to the absolute URI text as is, so it must not start with '/'.
		/// The base URIs from the factories end in '/', so "policiesupdated" becomes a path segment
		/// and a query string stays intact.
		/// </summary>
		protected TResult InvokePost<TResult>(string relativeUri, object body) 
		{
			var result = default(TResult);

			// A new handler and HttpClient are used per call and disposed when the using block
			// ends.
			var handler = new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = ValidateServerCertificate
			};

			using (var client = new HttpClient(handler))
			{
				var request = new HttpRequestMessage(HttpMethod.Post, new Uri(this.ServiceUri.AbsoluteUri + relativeUri));

				request.Headers.Add(SharedHeaderName, SharedSecret);
				request.Content = BuildJSONContent(body);

				// The status is checked before the body is read, so an error payload is never
				// deserialized as TResult.
				var response = client.SendAsync(request).Result;
				this.ProcessResponse(response);

				var content = response.Content.ReadAsStringAsync().Result;

				if (content != null) result = JsonConvert.DeserializeObject<TResult>(content, Settings);
			}

			return result;
		}

		/// <summary>
		/// This works like InvokePost, except that the response body is never read.
		/// </summary>
		protected void InvokePostNR(string relativeUri, object body)
		{
			var handler = new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = ValidateServerCertificate
			};

			using var client = new HttpClient(handler);

			var request = new HttpRequestMessage(HttpMethod.Post, new Uri(this.ServiceUri.AbsoluteUri + relativeUri));

			request.Headers.Add(SharedHeaderName, SharedSecret);
			request.Content = BuildJSONContent(body);

			var response = client.SendAsync(request).Result;
			ProcessResponse(response);
		}

		/// <summary>
		/// This works like InvokePost, but sends no body and carries the secret only in the header.
		/// </summary>
		protected TResult InvokeGet<TResult>(string relativeUri)
		{
			var result = default(TResult);

			var handler = new HttpClientHandler
			{
				ServerCertificateCustomValidationCallback = ValidateServerCertificate
			};

			using (var client = new HttpClient(handler))
			{
				var request = new HttpRequestMessage(HttpMethod.Get, new Uri(this.ServiceUri.AbsoluteUri + relativeUri));

				request.Headers.Add(SharedHeaderName, SharedSecret);

				var response = client.SendAsync(request).Result;
				ProcessResponse(response);

				var content = response.Content.ReadAsStringAsync().Result;

				if (content != null) result = JsonConvert.DeserializeObject<TResult>(content, Settings);
			}

			return result;
		}

		/// <summary>
		/// Any non-success status throws AgentServiceException. On success this returns without
		/// touching the body, so callers can still read it.
		/// </summary>
		public void ProcessResponse(HttpResponseMessage message)
		{
			if (!message.IsSuccessStatusCode)
			{
				AgentServiceException exception = null;

				// Parse failures are logged and swallowed, so the fallback below still throws an
				// AgentServiceException.
				try
				{
					var error = message.Content.ReadAsStringAsync().Result;

					if (error != null)
					{
						// Determine whsther we have a response
						var response = JsonConvert.DeserializeObject<AgentResponse>(error, Settings);

						// If we don't have a response, then we've got a different kind of error
						if (response == null) exception = new AgentServiceException(error);
						else exception = new AgentServiceException(response);
					}
				}
				catch (Exception e)
				{
					Logger.Exception(e, "Error parsing agent response content.");
				}

				// The status is formatted by name, for example a 500 with an unreadable body gives
				// "Unknown agent response with code InternalServerError".
				if (exception == null) exception = new AgentServiceException(new AgentResponse("Unknown", string.Format("Unknown agent response with code {0}", message.StatusCode)));

				throw exception;
			}
		}
	}
}
