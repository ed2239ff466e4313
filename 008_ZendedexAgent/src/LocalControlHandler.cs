/*
 * Serves local approval requests for the agent. Online requests, lookups and consumption go to a
 * registration client that is created and disposed for each call. When the server call fails, or
 * the caller asks for an offline request, and the metadata enables offline fallback, the request
 * is built locally instead. Each approval path first stamps this agent's id into the metadata; the
 * server paths also check that the agent is registered. Offline requests that get a PIN stay in
 * this instance's dictionary until VerifyApprovalAuthCode checks a code derived from the decrypted
 * shared secret and that PIN, so verification must happen on the same handler instance.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Xml.Linq;
using Unity;
using Elderen;
using Elderen.Data.Contracts.Agent.Approval;
using Elderen.Data.Contracts.Agent.Events;
using Elderen.Diagnostics;
using Elderen.Parameters;
using Elderen.Security;
using Elderen.Security.Cryptography;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Agents;
using Zendedex.Agent.Common.ClientItems;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.Common.ServiceModel;

namespace Zendedex.Agent
{
    /// <summary>
    /// Local Control Handler
    /// </summary>
    [Export(typeof(ILocalControl))]
    public partial class LocalControlHandler : ILocalControl
    {
        /// <summary>
        /// Base server address copied from agent state. The constructor makes it end with a slash
        /// so that relative paths can be appended. It stays null if the agent state has none.
        /// </summary>
        private readonly string _tmsBaseUrl;
        private readonly Guid _agentId;
        private readonly Guid _platformId;
        private readonly X509Certificate2 _cert;
        private readonly IAgentController _agentController;
        private readonly IAgentRegistrationFactory _agentRegistrationFactory;
        /// <summary>
        /// PINs already issued by GenerateAuthCodePin in this instance. The shown code never
        /// removes entries, so a PIN is not reissued while the handler lives.
        /// </summary>
        private readonly HashSet<string> _usedPinCodes = new HashSet<string>();

        /// <summary>
        /// Offline requests waiting for verification, keyed by request id. Entries are added only
        /// when a PIN was generated. They are removed after a correct code, or whenever
        /// verification throws, including on the fifth failed attempt.
        /// </summary>
        private readonly Dictionary<Guid, ApprovalRequest> _offlineApprovalRequests =
            new Dictionary<Guid, ApprovalRequest>();

        /// <summary>
        /// Metadata key whose value is cast to bool. When the value is true, a request may be built
        /// locally instead of on the server.
        /// </summary>
        internal static readonly XName OfflineRequestFallbackEnabledXName =
            XName.Get("{urn://metadata.arellia.com/}OfflineFallbackEnabled");

        internal static readonly XName OfflineRequestGeneratePinEnabledXName =
            XName.Get("{urn://metadata.arellia.com/}OfflineGeneratePinEnabled");

        /// <summary>
        /// Key under which the generated PIN is stored in the request metadata.
        /// VerifyApprovalAuthCode reads it back to compute the expected code.
        /// </summary>
        internal static readonly XName OfflineRequestChallengeV1PinXName =
            XName.Get("{urn://metadata.arellia.com/}ChallengeV1");

        internal static readonly XName OfflineRequestVerifyFailureMessageXName =
            XName.Get("{urn://metadata.arellia.com/}OfflineRequestVerifyFailureMessage");

        /// <summary>
        /// Key holding the count of failed verification attempts, stored as an int.
        /// </summary>
        internal static readonly XName OfflineRequestVerifyAttemptsXName =
            XName.Get("{urn://metadata.arellia.com/}OfflineRequestVerifyAttempts");

        /// <summary>
        /// Constructor for Local Control Handler.
        /// </summary>
        public LocalControlHandler()
        {
	        // All dependencies are resolved once from the shared container, and identity values
	        // are captured at construction. Later changes to agent state are not seen by this
	        // instance.
	        var agentState = ServiceLocation.DefaultUnityContainer.Resolve<IAgentState>();
            _agentId = agentState.Id;
            // A missing platform id becomes Guid.Empty, and that value is then sent in approval
            // events.
            _platformId = agentState.PlatformId != null ? agentState.PlatformId.Value : Guid.Empty;
            _tmsBaseUrl = agentState.TmsBaseUrl;
            _cert = agentState.AgentCertificates.Certificate;
            // For example, a base ending in "tms" becomes "tms/", so GetRegistrationUrl yields
            // "tms/Agent/" rather than "tmsAgent/".
            if (_tmsBaseUrl != null && !_tmsBaseUrl.EndsWith("/", StringComparison.Ordinal)) _tmsBaseUrl += "/";
            _agentController = ServiceLocation.DefaultUnityContainer.Resolve<IAgentController>();
            _agentRegistrationFactory = ServiceLocation.DefaultUnityContainer.Resolve<IAgentRegistrationFactory>();
        }

        #region ILocalControl Members
        public bool IsRegistered()
        {
	        return _agentController.IsRegistered;
        }

        public string GetRegistrationUrl()
        {
	        // If the base address is null, the result is just "Agent/".
	        return _tmsBaseUrl + "Agent/";
        }

        /// <summary>
        /// Asks the server for an approval. If the call fails and the metadata has the fallback
        /// flag set true, it returns a locally built request without a PIN instead. Other failures
        /// are logged and rethrown, and server faults reach the caller as plain exceptions.
        /// </summary>
        public ApprovalRequest RequestApproval(Guid approvalTypeId, string requestor, MetadataValueCollection metadata)
        {
            try
            {
                AssertAgentIsRegistered();
                // Metadata may be null on entry; after this call it is a non-null collection
                // carrying this agent's id.
                UpdateApprovalMetadata(ref metadata);
                ApprovalRequest approvalRequest;

                using(var ar=_agentRegistrationFactory.Create())
                {
                    try
                    {
                        approvalRequest = ar.RequestApproval(_agentId, requestor, approvalTypeId, metadata);
                        return approvalRequest;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from the server call can trigger the fallback, not only
                        // connection failures. The flag's value must be a bool or the cast throws.
                        if (metadata.Contains(OfflineRequestFallbackEnabledXName))
                        {
                            var enabled = metadata[OfflineRequestFallbackEnabledXName];
                            if ((bool)enabled.Value)
                            {
                                // This fallback request has no PIN and is not kept for
                                // verification. It is only flagged with OfflineGeneratePinEnabled.
                                approvalRequest = CreateOfflineApprovalRequest(approvalTypeId, metadata, false);
                                approvalRequest.Metadata.Add(OfflineRequestGeneratePinEnabledXName, true);
                                return approvalRequest;
                            }
                        }

                        // Reached when no fallback applies. The bare throw keeps the original
                        // exception and its stack trace.
                        Logger.Exception(ex, TraceEventType.Error, "Failed to RequestApproval");
                        throw;
                    }
                }
            }
            catch (FaultException fe)
            {
                // Faults from anywhere in the block, including those rethrown above, are replaced
                // by a plain Exception that carries only the fault message.
                throw new Exception(fe.Message);
            }
        }

        /// <summary>
        /// Builds a PIN-bearing offline request without checking registration or contacting the
        /// server. It throws InvalidOperationException unless the fallback flag is present and
        /// true.
        /// </summary>
        public ApprovalRequest RequestOfflineApproval(Guid approvalTypeId, string requestor, MetadataValueCollection metadata)
        {
            UpdateApprovalMetadata(ref metadata);
            if (metadata.Contains(OfflineRequestFallbackEnabledXName))
            {
                var enabled = metadata[OfflineRequestFallbackEnabledXName];
                if ((bool)enabled.Value)
                {
                    return CreateOfflineApprovalRequest(approvalTypeId, metadata, true);
                }
            }

            throw new InvalidOperationException("Not an offline approval request.");
        }

        /// <summary>
        /// Gives the request a new id and Requesting status and assigns the caller's metadata
        /// collection itself, so keys added here are added to that same collection. Only when
        /// generatePin is true is the request stored for later verification.
        /// </summary>
        private ApprovalRequest CreateOfflineApprovalRequest(Guid approvalTypeId,
            MetadataValueCollection metadata, bool generatePin)
        {
            var approvalRequest = new ApprovalRequest()
            {
                ApprovalRequestId = Guid.NewGuid(),
                ApprovalTypeId = approvalTypeId,
                Status = ApprovalRequestStatusEnum.Requesting,
                Metadata = metadata
            };

            if (generatePin)
            {
                var authCode = GenerateAuthCodePin();
                approvalRequest.Metadata.Add(OfflineRequestChallengeV1PinXName, authCode);
                // The id was just generated, so the Add does not hit an existing key.
                _offlineApprovalRequests.Add(approvalRequest.ApprovalRequestId, approvalRequest);
            }

            return approvalRequest;
        }

        /// <summary>
        /// Calls SecureHash.GenerateAuthCode with the agent id and 6 until the result is not in the
        /// used set, pausing 100 ms between tries, then records and returns it.
        /// </summary>
        private string GenerateAuthCodePin()
        {
            string authCode;
            do
            {
                authCode = SecureHash.GenerateAuthCode(_agentId, 6);
                System.Threading.Thread.Sleep(100);
            } while (_usedPinCodes.Contains(authCode));

            _usedPinCodes.Add(authCode);
            return authCode;
        }

        /// <summary>
        /// Returns whatever array the server gives for the given ids. Unlike the other server
        /// calls, this one does not convert FaultException.
        /// </summary>
        public IEnumerable<ApprovalRequest> GetApprovalRequests(string requestor, Guid[] approvalRequestIds)
        {
            AssertAgentIsRegistered();

            ApprovalRequest[] approvalRequests = null;
            using (var ar = _agentRegistrationFactory.Create())
            {
                try
                {
                    approvalRequests = ar.GetApprovalRequests(_agentId, requestor, approvalRequestIds);
                }
                catch(Exception ex)
                {
                    Logger.Exception(ex, TraceEventType.Error, "Failed to GetApprovalRequests");
                    throw;
                }
            }
            return approvalRequests;
        }

        /// <summary>
        /// Follows the same steps as RequestApproval but has no offline fallback.
        /// </summary>
        public ApprovalRequest GetExistingApproval(Guid approvalTypeId, string requestor, MetadataValueCollection metadata)
        {
            try
            {
                AssertAgentIsRegistered();
                UpdateApprovalMetadata(ref metadata);

                using (var ar = _agentRegistrationFactory.Create())
                {
                    try
                    {
                        return ar.GetExistingApproval(_agentId, requestor, approvalTypeId, metadata);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, TraceEventType.Error, "Failed to RequestApproval");
                        throw;
                    }
                }
            }
            catch (FaultException fe)
            {
                throw new Exception(fe.Message);
            }
        }
        /// <summary>
        /// Checks a verification code against a stored offline request. A correct code marks the
        /// request Valid, removes it and sends an approval event. A wrong code marks it Invalid and
        /// counts the attempt. The one-second pause runs before every check, whatever the outcome.
        /// </summary>
        public ApprovalRequest VerifyApprovalAuthCode(Guid approvalRequestId, string verifyCode)
        {
            System.Threading.Thread.Sleep(1000);
            // Fallback requests created without a PIN were never stored, so they fail here, as do
            // requests already verified or dropped.
            if (!_offlineApprovalRequests.ContainsKey(approvalRequestId))
            {
                throw new Exception($"Invalid Approval Request Id: {approvalRequestId}");
            }

            try
            {
                var approvalRequest = _offlineApprovalRequests[approvalRequestId];
                // Clears any failure message from a previous attempt so the returned request
                // reflects only this one.
                if (approvalRequest.Metadata.Contains(OfflineRequestVerifyFailureMessageXName))
                {
                    approvalRequest.Metadata.Remove(OfflineRequestVerifyFailureMessageXName);
                }

                var clientItemManager = ServiceLocation.DefaultUnityContainer.Resolve<IClientItemManager>();
                var encryptedClientPassword = clientItemManager.GetEncryptedClientPassword(_agentId);
                // A missing shared secret throws inside the try block, so the catch below also
                // drops the pending request.
                if (string.IsNullOrEmpty(encryptedClientPassword))
                {
                    throw new Exception("Shared Secret has not been set, please re-register.");
                }

                // The stored secret is encrypted and is decrypted with the agent certificate
                // captured in the constructor.
                var sharedSecret = RSA.Decrypt(_cert, encryptedClientPassword);
                var pin = (string)approvalRequest.Metadata[OfflineRequestChallengeV1PinXName].Value;

                // The expected code is derived from the secret, the agent id and the stored PIN,
                // with 12 passed as the final argument.
                var expectedResult = SecureHash.GenerateVerifyCode(ToUnsecureString(sharedSecret), _agentId,
                    pin, 12);

                // Both sides are upper-cased, so the comparison ignores letter case.
                if (expectedResult.ToUpper() == verifyCode.ToUpper())
                {
                    Logger.Verbose("Offline verify code " + verifyCode + " matched expected result");
                    approvalRequest.Status = ApprovalRequestStatusEnum.Valid;
                    // The request is removed before the event is sent, so a failed send cannot
                    // allow a second verification. A send failure is only logged, and the request
                    // is still returned as Valid.
                    _offlineApprovalRequests.Remove(approvalRequestId);
                    try
                    {
                        var approvals = new ApprovalInstancesEvent();
                        approvals.AgentId = _agentId;
                        approvals.EventId = Guid.NewGuid();
                        approvals.PlatformId = _platformId;
                        approvals.TargetId = Guid.Parse("a67abf1b-b125-44cb-94bf-98e329e3b559");

                        // Creation, expiry and last-update times are all set to the current
                        // moment.
                        approvalRequest.CreationTime = DateTimeOffset.Now;
                        approvalRequest.ExpiryTime = DateTimeOffset.Now;
                        approvalRequest.LastUpdateTime = DateTimeOffset.Now;
                        approvals.Instances.Add(approvalRequest);

                        EventTransport.SendEvent(approvals);
                    }
                    catch (Exception eex)
                    {
                        Logger.Exception(eex, "Failed to send approval event");
                    }
                }
                else
                {
                    Logger.Error("Offline verify code " + verifyCode + " did not work for auth code " + pin);
                    approvalRequest.Status = ApprovalRequestStatusEnum.Invalid;
                    // The counter starts at 1 on the first failure, and each later failure reads
                    // it and adds one. For example, after four failures the stored value is 4. The
                    // fifth failure computes 5, which meets the limit, so it throws and the catch
                    // removes the request.
                    int attempts = 1;
                    if (approvalRequest.Metadata.Contains(OfflineRequestVerifyAttemptsXName))
                    {
                        attempts = (int)approvalRequest.Metadata[OfflineRequestVerifyAttemptsXName].Value + 1;
                        approvalRequest.Metadata.Remove(OfflineRequestVerifyAttemptsXName);
                    }

                    if (attempts >= 5)
                    {
                        throw new Exception("Too many attempts to verify offline approval.");
                    }

                    // The old counter was removed above, so these Adds do not collide with
                    // existing keys. The request stays in the dictionary with Invalid status so
                    // the caller can retry.
                    approvalRequest.Metadata.Add(OfflineRequestVerifyAttemptsXName, attempts);
                    approvalRequest.Metadata.Add(OfflineRequestVerifyFailureMessageXName,
                        "Verification code was invalid.");
                }

                return approvalRequest;
            }
            catch (Exception ex)
            {
                // Any failure, including the attempt limit, is logged and the request is dropped,
                // so later calls fail with an invalid id.
                Logger.Exception(ex, "Failure verifying code " + verifyCode);
                _offlineApprovalRequests.Remove(approvalRequestId);
                throw ex;
            }
        }
        
        #endregion

        #region Private Methods

        /// <summary>
        /// Guards the server calls and throws InvalidOperationException when the controller reports
        /// the agent as unregistered.
        /// </summary>
        private void AssertAgentIsRegistered()
        {
            if (!IsRegistered())
                throw new InvalidOperationException("Not Registered with Privilege Manager Server");
        }

        /// <summary>
        /// Passed by ref so a null collection is replaced by a new one the caller also sees. Any
        /// caller-supplied AgentId is overwritten with this agent's id.
        /// </summary>
        private void UpdateApprovalMetadata(ref MetadataValueCollection metadata)
        {
            if (metadata == null) metadata = new MetadataValueCollection();
            var key = XName.Get("{urn://metadata.arellia.com/}AgentId");
            if (metadata.Contains(key)) metadata.Remove(key);
            metadata.Add(key, _agentId);
        }

        #endregion
        /// <summary>
        /// Tells the server an approval was used at the current time. ActionNotSupportedException
        /// is logged at verbose level and swallowed, so the method then returns normally. Other
        /// errors are logged and rethrown, and faults become plain exceptions.
        /// </summary>
        public void ConsumeApproval(Guid approvalRequestId, string requestor, MetadataValueCollection metadata)
        {
            try
            {
                AssertAgentIsRegistered();
                UpdateApprovalMetadata(ref metadata);

                using(var ar=_agentRegistrationFactory.Create())
                {
                    try
                    {
                        ar.ConsumeApproval(approvalRequestId, _agentId, requestor, DateTimeOffset.Now, metadata);
                    }
                    catch (ActionNotSupportedException anse)
                    {
                        Logger.Verbose("Failed to consume approval, " + anse.Message);
                    }
                    catch (Exception ex)
                    {
                        Logger.Exception(ex, TraceEventType.Error, "Failed to ConsumeApproval");
                        throw;
                    }
                }
            }
            catch (FaultException fe)
            {
                throw new Exception(fe.Message);
            }
        }
        /// <summary>
        /// Copies the secure string into an unmanaged BSTR, reads it into a managed string, then
        /// zeroes and frees the BSTR in the finally block. A null argument throws
        /// ArgumentNullException.
        /// </summary>
        private static string ToUnsecureString(SecureString ss)
        {
            if (ss == null)
                throw new ArgumentNullException("ss");

            string str;
            IntPtr baseString = IntPtr.Zero;

            try
            {
                baseString = System.Runtime.InteropServices.Marshal.SecureStringToBSTR(ss);
                str = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(baseString);
            }
            finally
            {
                System.Runtime.InteropServices.Marshal.ZeroFreeBSTR(baseString);
            }

            return str;
        }
    }
}
