/*
 * Uploads one file to a BITS server as a sequence of BITS_POST messages. It sends create-session
 * unless a previous session id is given, then one fragment per buffer-sized chunk from the resume
 * offset, then close-session. Every response must be HTTP 200 and must echo the expected headers;
 * otherwise an exception aborts the upload. The uploader reports through events: cumulative
 * progress after each acknowledged fragment, completion after close, and cancellation after
 * cancel-session when a fragment or close fails. BitsService uses these events to persist progress
 * and to move the file between folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;

namespace Zendedex.Agent.Bits
{
    internal class BitsFileUploader : IBitsFileUploader
    {
        /// <summary>
        /// Raised after each acknowledged fragment with the cumulative byte count; BitsService
        /// writes that count to the progress file.
        /// </summary>
        public event EventHandler<FragmentProcessedEventArgs> FileFragmentUploaded;
        public event EventHandler<UploadCancelledEventArgs> UploadCancelled;
        public event EventHandler<UploadCompletedEventArgs> UploadCompleted;
        private readonly IBitsClientConfiguration _config;
        private readonly IBitsHttpCommunication _bitsHttpComm;
        private readonly string _filePath;
        private readonly ulong _resumeFrom;
        private readonly string _contentName;
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Empty until CreateSession runs in UploadFile, unless a previous session id was passed to
        /// resume.
        /// </summary>
        private Guid _sessionId;

        public BitsFileUploader(IBitsClientConfiguration configuration, IBitsHttpCommunication bitsHttpComm, string filePath, CancellationToken cancellationToken, Guid previousSessionId, ulong resumeFrom = 0)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            _config = configuration;
            if (bitsHttpComm == null) throw new ArgumentNullException(nameof(bitsHttpComm));
            _bitsHttpComm = bitsHttpComm;
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));
            _filePath = filePath;
            _cancellationToken = cancellationToken;
            // A zero-size buffer would make Read return 0 at once, so nothing would be sent and
            // the session would be closed as if complete.
            if (configuration.MaximumFragmentSize == 0)
                throw new ArgumentOutOfRangeException(nameof(configuration.MaximumFragmentSize));
            // Checked only at construction; a file removed later fails in UploadFile instead.
            if (!File.Exists(filePath)) throw new FileNotFoundException(filePath);
            _resumeFrom = resumeFrom;
            // The file name becomes both the URL's last segment and the Content-Name header.
            _contentName = Path.GetFileName(_filePath);
            _sessionId = previousSessionId;
        }

        /// <summary>
        /// Creates an uploader that uses the standard HTTP communication.
        /// </summary>
        /// <param name="configuration">Details are the server url and the maximum send size.</param>
        /// <param name="filePath">Path to the file to write.</param>
        /// <param name="cancellationToken">Cancellation token for the upload.</param>
        /// <param name="previousSessionId">The session id from a previous cancellation. Use empty guid for new sessions.</param>
        /// <param name="resumeFrom">The file pointer to resume from. 0 means beginning of the file.</param>
        public BitsFileUploader(IBitsClientConfiguration configuration, string filePath, CancellationToken cancellationToken, Guid previousSessionId, ulong resumeFrom = 0)
            : this(configuration, new BitsHttpCommunication(), filePath, cancellationToken, previousSessionId, resumeFrom)
        {
        }

        public void UploadFile()
        {
            // CreateSession is outside the try, so its failure leaves UploadFile with no event
            // raised; BitsService.ResumeFile's own catch reports it instead.
            if (_sessionId == Guid.Empty)
                _sessionId = CreateSession();
            // The length is read once and used as the total in every Content-Range.
            var fileLength = (ulong)new FileInfo(_filePath).Length;
            try
            {
                using (var fileStream = new FileStream(_filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Allocated once and reused for every fragment; only bytesRead bytes of it are
                    // sent each time.
                    byte[] buffer = new byte[(int)_config.MaximumFragmentSize];
                    int bytesRead;
                    var totalBytesRead = _resumeFrom;
                    // With an offset at or past the end, Read returns 0, so no fragment is sent
                    // and the session goes straight to close-session.
                    fileStream.Seek((long)totalBytesRead, SeekOrigin.Begin);

                    // Cancellation is checked after a read, so a chunk read when Stop arrives is
                    // not sent; its offset stays as the last one recorded.
                    while ((bytesRead = fileStream.Read(buffer, 0, (int)_config.MaximumFragmentSize)) > 0 && !_cancellationToken.IsCancellationRequested)
                    {
                        // Example with 2,500,000 bytes and 1,048,576-byte fragments: the ranges
                        // are 0–1,048,575, then 1,048,576–2,097,151, then 2,097,152–2,499,999.
                        ProcessFragment(_sessionId, totalBytesRead, totalBytesRead + (ulong)bytesRead, fileLength, buffer);
                        totalBytesRead += (ulong)bytesRead;
                        // BytesSent is cumulative, 1,048,576 after the first fragment above, which
                        // is the offset a later resume reads back.
                        FileFragmentUploaded?.Invoke(this, new FragmentProcessedEventArgs { FilePath = _filePath, SessionId = _sessionId, BytesSent = totalBytesRead });
                    }
                }
                // Only an upload that was neither stopped nor failed is closed and reported
                // complete; a stopped one keeps its progress file and is resumed later.
                if (!_cancellationToken.IsCancellationRequested)
                {
                    CloseSession(_sessionId);
                    UploadCompleted?.Invoke(this, new UploadCompletedEventArgs { FilePath = _filePath, SessionId = _sessionId });
                }
            }
            catch (Exception ex)
            {
                // If cancel-session itself fails, that exception leaves UploadFile and
                // UploadCancelled is not raised here; BitsService.ResumeFile catches and reports
                // it.
                CancelSession(_sessionId);
                UploadCancelled?.Invoke(this, new UploadCancelledEventArgs { FilePath = _filePath, SessionId = _sessionId, Error = ex });
            }
        }

        private void SendBitsMessage(string bitsPacketType, IDictionary<string, string> requestHeaders, byte[] requestBody, uint requestBodyLength, out IDictionary<string, string> responseHeaders, out byte[] responseBody)
        {
            Uri serverUri = new Uri(new Uri(_config.ServerUrl), _contentName);
            var status = _bitsHttpComm.SendBitsMessage(serverUri, bitsPacketType, requestHeaders,
                requestBody, requestBodyLength, out responseHeaders, out responseBody);

            // Any other status, including other 2xx codes, throws with the body decoded as UTF-8;
            // this is a direct HttpRequestException, not one wrapped by a task.
            if (status != HttpStatusCode.OK)
            {
                string responseString = System.Text.Encoding.UTF8.GetString(responseBody);
                throw new HttpRequestException($"Received status '{status}' from '{serverUri}': {responseString}");
            }
        }

        private void SendBitsMessageWithAction(string bitsPacketType, IDictionary<string, string> requestHeaders, byte[] requestBody, uint requestBodyLength, Action<IDictionary<string, string>, byte[]> action)
        {
            SendBitsMessage(bitsPacketType, requestHeaders, requestBody, requestBodyLength, out IDictionary<string, string> responseHeaders, out byte[] responseBody);
            // Runs only after the status check passed, so every header check sees a 200 response.
            action.Invoke(responseHeaders, responseBody);
        }

        /// <summary>
        /// Response header names come from a default Dictionary and match case-sensitively, while
        /// the values compare ordinally ignoring case.
        /// </summary>
        private void AssertResponseHeaderValue(IDictionary<string, string> headers, string headerName, string expectedHeaderValue)
        {
            if (!headers.ContainsKey(headerName))
                throw new MissingExpectedHeaderException($"Expected header '{headerName}' is not present.");
            if (!headers[headerName].Equals(expectedHeaderValue, StringComparison.OrdinalIgnoreCase))
                throw new BadHeaderValueException($"Unexpected header '{headerName}' value received: {headers[headerName]}");
        }

        private Guid CreateSession()
        {
            // The protocol GUID is sent in "B" format (with braces), and the server must echo the
            // same string.
            var headers = new Dictionary<string, string>
            {
                { "BITS-Supported-Protocols", BitsConstants.BitsProtocol.Bits15.ToString("B") }
            };
            string sessionIdHeaderValue = string.Empty;
            SendBitsMessageWithAction("create-session", headers, null, 0, (h, b) =>
            {
                AssertResponseHeaderValue(h, "BITS-Packet-Type", "Ack");
                AssertResponseHeaderValue(h, "BITS-Protocol", BitsConstants.BitsProtocol.Bits15.ToString("B"));
                AssertResponseHeaderValue(h, "Accept-Encoding", "identity");
                // The indexer throws KeyNotFoundException when the server omits the session id,
                // and the Guid constructor throws on a malformed one.
                sessionIdHeaderValue = h["BITS-Session-Id"];
            });
            return new Guid(sessionIdHeaderValue);
        }

        private void CancelSession(Guid sessionId)
        {
            var headers = new Dictionary<string, string>
            {
                { "BITS-Session-Id", sessionId.ToString("B") }
            };

            // The server must answer Ack and echo the session id in "B" format; a case difference
            // in the hex is accepted.
            SendBitsMessageWithAction("cancel-session", headers, null, 0, (h, b) =>
            {
                AssertResponseHeaderValue(h, "BITS-Packet-Type", "Ack");
                AssertResponseHeaderValue(h, "BITS-Session-Id", sessionId.ToString("B"));
            });
        }

        private void CloseSession(Guid sessionId)
        {
            var headers = new Dictionary<string, string>
            {
                { "BITS-Session-Id", sessionId.ToString("B") }
            };

            // Close uses the same Ack and session-id checks as cancel; only a successful close
            // leads UploadFile to raise UploadCompleted.
            SendBitsMessageWithAction("close-session", headers, null, 0, (h, b) =>
            {
                AssertResponseHeaderValue(h, "BITS-Packet-Type", "Ack");
                AssertResponseHeaderValue(h, "BITS-Session-Id", sessionId.ToString("B"));
            });
        }

        /// <summary>
        /// Sends a file fragment and returns the id of the file upload, if returned by the server.
        /// </summary>
        /// <param name="sessionId"></param>
        /// <param name="rangeStart"></param>
        /// <param name="rangeEnd"></param>
        /// <param name="total"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        private Guid? ProcessFragment(Guid sessionId, ulong rangeStart, ulong rangeEnd, ulong total, byte[] body)
        {
            // Content-Range uses an inclusive end, hence rangeEnd - 1: the second fragment above
            // is "bytes 1048576-2097151/2500000". Names starting with "Content" go to the content
            // headers in BitsHttpCommunication.
            var headers = new Dictionary<string, string>
            {
                { "BITS-Session-Id", sessionId.ToString("B") },
                {"Content-Range", $"bytes {rangeStart}-{rangeEnd - 1}/{total}"},
                {"Content-Name", _contentName}
            };

            Guid? fileUploadId = null;
            // The length is the exclusive end minus the start, so a short last fragment sends only
            // the bytes actually read.
            SendBitsMessageWithAction("fragment", headers, body, (uint)(rangeEnd - rangeStart), (h, b) =>
            {
                AssertResponseHeaderValue(h, "BITS-Packet-Type", "Ack");
                AssertResponseHeaderValue(h, "BITS-Session-Id", sessionId.ToString("B"));
                // The server must report the exclusive end as received so far, "1048576" after the
                // first fragment; any other value aborts the upload.
                AssertResponseHeaderValue(h, "BITS-Received-Content-Range", rangeEnd.ToString());
                // Optional header; when it is absent, the method returns null.
                if (h.ContainsKey("Ams-File-Upload-Id"))
                    fileUploadId = new Guid(h["Ams-File-Upload-Id"]);
            });
            return fileUploadId;
        }
    }
}
