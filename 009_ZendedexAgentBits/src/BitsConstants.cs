/*
 * Names the strings and protocol identifier used in BITS upload-protocol messages: header names,
 * the request verb, packet types and the accepted content encoding. Nested static classes group
 * them, so callers write BitsConstants.BitsHeaderName.BitsSessionId instead of repeating literal
 * text.
 */
using System;

namespace Zendedex.Agent.Bits
{
    public static class BitsConstants
    {
        public static class BitsProtocol
        {
            /// <summary>
            /// Static readonly rather than const because C# cannot declare a Guid constant; the
            /// value is parsed once, when the class is first used.
            /// </summary>
            public static readonly Guid Bits15 = new Guid("7df0354d-249b-430f-820d-3d2a9bef4931");
        }

        public static class BitsAcceptEncoding
        {
            /// <summary>
            /// In HTTP content coding, identity means the body is sent without compression or other
            /// transformation.
            /// </summary>
            public const string Identity = "identity";
        }

        public static class BitsHeaderName
        {
            public const string AcceptEncoding = "Accept-Encoding";
            public const string AmsFileUploadId = "Ams-File-Upload-Id";
            public const string ContentName = "Content-Name";
            public const string ContentRange = "Content-Range";
            public const string ContentLength = "Content-Length";
            public const string BitsErrorCode = "BITS-Error";
            public const string BitsErrorContext = "BITS-Error-Context";
            public const string BitsHostId = "BITS-Host-Id";
            public const string BitsHostIdFallbackTimeout = "BITS-Host-Id-Fallback-Timeout";
            public const string BitsPacketTypeHeader = "BITS-Packet-Type";
            public const string BitsProtocolHeader = "BITS-Protocol";
            public const string BitsReceivedContentRange = "BITS-Received-Content-Range";
            public const string BitsSessionId = "BITS-Session-Id";
            public const string BitsSupportedProtocols = "BITS-Supported-Protocols";
        }

        public static class BitsHttpMethod
        {
            /// <summary>
            /// BITS upload requests go out with this custom HTTP verb instead of POST.
            /// </summary>
            public const string BitsPost = "BITS_POST";
        }

        public static class BitsPacketType
        {
            public const string CreateSession = "create-session";
            public const string Ping = "ping";
            public const string Fragment = "fragment";
            public const string CloseSession = "close-session";
            public const string CancelSession = "cancel-session";
            public const string Ack = "Ack";
        }
    }
}
