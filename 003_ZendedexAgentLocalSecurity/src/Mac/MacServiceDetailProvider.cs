/*
 * Lists running Mac services with their programs, spawn types and owning accounts by combining
 * three outputs from the script runner. The service list gives each service's pid and name, and
 * the process listing maps pids to user names. LaunchCtlDumpStateParser reads the complete service
 * state for program and spawn type. For each service with a matched pid, the owner's local account
 * is fetched through the account manager and cached by user name for the rest of the call. Errors
 * are logged and rethrown.
 */
using Elderen;
using Elderen.Diagnostics;
using System;
using System.Collections.Generic;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.LocalSecurity.Accounts;
using Zendedex.Agent.LocalSecurity.Services;

namespace Zendedex.Agent.LocalSecurity.Mac
{
    [Export(typeof(IServiceDetailProvider))]
    public sealed class MacServiceDetailProvider : IServiceDetailProvider
    {
        private readonly IMacScriptRunner _scriptRunner;
        private readonly ILocalAccountManager _localAccountProvider;

        /// <summary>
        /// Resolves both dependencies through ServiceLocation; the other constructor takes them
        /// directly and rejects null.
        /// </summary>
        public MacServiceDetailProvider()
            : this(ServiceLocation.Resolve<IMacScriptRunner>(), ServiceLocation.Resolve<ILocalAccountManager>())
        {
        }

        public MacServiceDetailProvider(IMacScriptRunner scriptRunner, ILocalAccountManager localAccountProvider)
        {
            _scriptRunner = scriptRunner ?? throw new ArgumentNullException(nameof(scriptRunner));
            _localAccountProvider = localAccountProvider ?? throw new ArgumentNullException(nameof(localAccountProvider));
        }

        /// <summary>
        /// Each service from the service list becomes one ServiceDetail. ServiceUser is set only
        /// when the pid is above zero, appears in the process listing, and its owner resolves to an
        /// account with a name and relative id.
        /// </summary>
        public IEnumerable<ServiceDetail> GetServices(System.Threading.CancellationToken token)
        {
            try
            {
                var returnVal = new List<ServiceDetail>();

                IDictionary<uint, string> pidUserMap = GetPidUserMap(token);

                var servicesPids = GetServicesWithPids(token);
                // The full state dump is split into non-empty lines once and then queried per
                // service for program and spawn type.
                var launchCtlDetails = new LaunchCtlDumpStateParser(_scriptRunner.FetchCompleteServiceState(token)
                    .Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
                // Caches accounts by user name for this call only. A failed lookup isn't cached,
                // so another service run by the same user triggers a fresh lookup and warning.
                Dictionary<string, ILocalUserAccount> knownUsers = new Dictionary<string, ILocalUserAccount>();
                foreach (var serviceToPidPair in servicesPids)
                {
                    Logger.Verbose($"Discovered service {serviceToPidPair.Item1}.");

                    var deets = new ServiceDetail
                    {
                        Name = serviceToPidPair.Item1,
                        Pid = serviceToPidPair.Item2,
                        Program = launchCtlDetails.GetProgramForService(serviceToPidPair.Item1),
                        SpawnType = launchCtlDetails.GetSpawnTypeForService(serviceToPidPair.Item1)
                    };

                    // Pid 0 marks a service whose pid column wasn't numeric, so such a service is
                    // never matched to a process.
                    if (deets.Pid > 0 && pidUserMap.ContainsKey(deets.Pid))
                    {
                        var userName = pidUserMap[deets.Pid];

                        Logger.Verbose($"Service {deets.Name} is running at pid {deets.Pid}. Looking up account information for user {userName}.");
                        ILocalUserAccount cachedUser;
                        if (knownUsers.TryGetValue(userName, out cachedUser))
                        {
                            deets.ServiceUser = cachedUser;
                        }
                        else
                        {
                            var accountDetails = _localAccountProvider.GetLocalUserAccount(token, userName);

                            //SHould never be null, but this avoids crashing just in case.
                            if (accountDetails == null || string.IsNullOrWhiteSpace(accountDetails.AccountName) || !accountDetails.RelativeId.HasValue)
                            {
                                Logger.Warning($"Looking up user account '{userName}' failed to return a valid account.");
                            }
                            else
                            {
                                deets.ServiceUser = accountDetails;
                                knownUsers.Add(userName, accountDetails);
                            }
                        }
                    }

                    returnVal.Add(deets);
                }

                return returnVal;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get services.");
                throw;
            }
        }

        /// <summary>
        /// Builds a pid-to-user map from the process listing, e.g. the line "root 1" maps pid 1 to
        /// "root". The first line is a header, and lines with fewer than two tokens or a
        /// non-numeric pid are skipped. A later line with the same pid overwrites an earlier one,
        /// and a null listing gives an empty map.
        /// </summary>
        private IDictionary<uint, string> GetPidUserMap(System.Threading.CancellationToken token)
        {
            Dictionary<uint, string> pidUserMap = new Dictionary<uint, string>();
            var processListing = _scriptRunner.FetchRunningProcesses(token);

            if (processListing != null)
            {
                var processLines = processListing.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                if (processLines.Length > 1)
                {
                    //Don't need to do anything with the column header, so starting at 1
                    for (int index = 1; index < processLines.Length; index++)
                    {
                        //should be 'user \t pid'
                        string[] pidUserValues = processLines[index].Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        if (pidUserValues.Length >= 2)
                        {
                            uint pid;
                            string user = pidUserValues[0];
                            if (uint.TryParse(pidUserValues[1], out pid))
                            {
                                if (!string.IsNullOrWhiteSpace(user))
                                {
                                    pidUserMap[pid] = user;
                                }
                                else
                                {
                                    Logger.Warning("Line wasn't formatted as expected: " + processLines[index]);
                                }
                            }
                        }
                    }
                }
            }

            return pidUserMap;
        }

        /// <summary>
        /// Parses the service list into (name, pid) pairs, taking the first token as pid and the
        /// third as name. For "123 0 com.example.agent" the pair is ("com.example.agent", 123). The
        /// header line and lines with fewer than three tokens are skipped.
        /// </summary>
        private IEnumerable<Tuple<string, uint>> GetServicesWithPids(System.Threading.CancellationToken token)
        {
            var returnVal = new List<Tuple<string, uint>>();

            var serviceList = _scriptRunner.FetchServiceList(token);
            if (serviceList != null)
            {
                var serviceLines = serviceList.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

                if (serviceLines.Length > 1)
                {
                    //Don't need to do anything with the column header, so starting at 1
                    for (int index = 1; index < serviceLines.Length; index++)
                    {
                        string[] serviceNameParts = serviceLines[index].Split(new char[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);

                        if (serviceNameParts.Length >= 3)
                        {
                            var pid = serviceNameParts[0];
                            var name = serviceNameParts[2];
                            uint pidValue;
                            // A non-numeric pid such as "-" becomes 0, because TryParse sets its
                            // out value to 0 on failure.
                            uint.TryParse(pid, out pidValue);

                            returnVal.Add(Tuple.Create(name, pidValue));
                        }
                    }
                }
            }

            return returnVal;
        }
    }
}
