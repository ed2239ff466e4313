using System;
using System.Net;
using System.Collections.Generic;

namespace Zendedex.Agent.Bits
{
    ///<summary>
    /// Defines BITS communication with the server contract for <see cref="IBitsFileUploader"/> consumers.
    ///</summary>
    public interface IBitsHttpCommunication
    {
        ///<summary>
        /// Recognized Packet types for:
        /// BITS_METHOD: "BITS-Packet-Type" (<see cref="BitsConstants.BitsPacketType"/>) - The types of packets we as a Client can send to the Server.
        /// BITS_METHOD: "BITS-Packet-Type" - The Server may send one of these as a response to a request
        /// </summary>		
        HttpStatusCode SendBitsMessage(Uri bitsServerUri, string packetType, IDictionary<string, string> requestHeaders, byte[] requestBody, uint requestBodyLength, out IDictionary<string, string> responseHeaders, out byte[] responseBody);
    }
}
