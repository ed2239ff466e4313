/*
 * Sends one BITS message as an HTTP request with the custom BITS_POST method and returns the
 * status, the response headers and the body without judging them. Headers whose names start with
 * "Content" go on the request content, and only when there is a body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;

namespace Zendedex.Agent.Bits
{
    /// <summary>
    /// Class used to send a single BITS message.
    /// </summary>
    internal class BitsHttpCommunication : IBitsHttpCommunication
    {
        private const uint ResponseStreamBufferReadSize = 8192;
        private readonly Action<HttpClientHandler> _configureHandler;

        /// <param name="configureHandler">Sets up each request's handler (e.g. its TLS certificates); null leaves the defaults.</param>
        public BitsHttpCommunication(Action<HttpClientHandler> configureHandler = null)
        {
            // When null, handlers keep their default TLS settings and no client certificate is
            // added.
            _configureHandler = configureHandler;
        }

        public HttpStatusCode SendBitsMessage(Uri bitsServerUri, string packetType,
            IDictionary<string, string> requestHeaders, byte[] requestBody, uint requestBodyLength,
            out IDictionary<string, string> responseHeaders, out byte[] responseBody)
        {
            // A new handler per message means the configure callback runs every time; the handler
            // is disposed with the client.
            var httpClientHandler = new HttpClientHandler();
            _configureHandler?.Invoke(httpClientHandler);

            using (var client = new HttpClient(httpClientHandler))
            {
                var requestMessage = new HttpRequestMessage(new HttpMethod("BITS_POST"), bitsServerUri);

                // Standard BITS Headers
                requestMessage.Headers.Add("BITS-Packet-Type", packetType);

                // Custom headers specified by the user
                if (requestHeaders != null)
                    foreach (var kvp in requestHeaders.Where(kvp => !kvp.Key.StartsWith("Content")))
                        requestMessage.Headers.Add(kvp.Key, kvp.Value);

                // Add our content if any
                if (requestBody != null)
                {
                    // Only the first requestBodyLength bytes are sent, which lets the caller reuse
                    // a larger buffer.
                    requestMessage.Content = new ByteArrayContent(requestBody, 0, (int)requestBodyLength);
                    // Custom headers specified by the user
                    if (requestHeaders != null)
                        foreach (var kvp in requestHeaders.Where(kvp => kvp.Key.StartsWith("Content")))
                            requestMessage.Content.Headers.Add(kvp.Key, kvp.Value);
                }

                // Blocking on Result wraps a transport failure in an AggregateException whose
                // inner exception is the HttpRequestException; BitsService.UploadCancelled relies
                // on that shape. A non-200 status does not throw here.
                var responseMessage = client.SendAsync(requestMessage).Result;
                responseHeaders = new Dictionary<string, string>();
                // Only the first value of each header is kept, and content headers are not copied
                // into this dictionary.
                foreach (var header in responseMessage.Headers)
                    responseHeaders.Add(header.Key, header.Value.FirstOrDefault());
                
                responseBody = responseMessage.Content.ReadAsByteArrayAsync().Result;

                return responseMessage.StatusCode;
            }
        }
    }
}
