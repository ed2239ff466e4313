/*
 * Runs macOS command-line tools for account, group, password-policy, service and process queries,
 * and returns their standard output or a parsed dictionary. Every public method runs one shell
 * command per call through RunScript, and on any exception it logs a method-specific error and
 * rethrows. RunScript calls Script.Run with the timeout read once in the constructor and throws
 * when the run reports failure, so callers get an exception rather than partial output. Names and
 * other free text go through QuoteArgument, and passwords given to dscl go through EscapePassword.
 * Password commands run with logScript false, so the script text stays out of logs and error
 * messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Elderen;
using Elderen.Diagnostics;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.LocalSecurity.Accounts;

namespace Zendedex.Agent.LocalSecurity.Mac
{
    [Export(typeof(IMacScriptRunner))]
    public class MacScriptRunner : IMacScriptRunner
    {
        /// <summary>
        /// 30 seconds, used when agentconfig has no usable lssScriptTimeoutMs.
        /// </summary>
        const int DefaultScriptTimeoutInMilliseconds = 30000;
        /// <summary>
        /// Supplies the admin name and password for the three-argument password reset when
        /// IsSupported is true.
        /// </summary>
        readonly IServiceAccount _serviceAccount;
        readonly int _scriptTimeout;

        public MacScriptRunner()
          : this(ServiceLocation.Resolve<ILocalConfigurationManager>(), ServiceLocation.Resolve<IServiceAccount>())
        {
        }

        public MacScriptRunner(ILocalConfigurationManager localConfigurationManager, IServiceAccount serviceAccount)
        {
            if (localConfigurationManager == null)
            {
                throw new ArgumentNullException("localConfigurationManager");
            }
            if(serviceAccount == null)
            {
                throw new ArgumentNullException("serviceAccount");
            }
            _serviceAccount = serviceAccount;
            // Falls back to the default when the agentconfig configuration is missing (the
            // null-conditional yields null, which is not true), when the key is absent or
            // unreadable, or when it reads 0. Any other value, negatives included, is kept as
            // read.
            if ((localConfigurationManager.GetConfiguration("agentconfig")?.TryGetValue<int>("lssScriptTimeoutMs", out _scriptTimeout) != true || _scriptTimeout == 0))
            {
                _scriptTimeout = DefaultScriptTimeoutInMilliseconds;
            }
        }

        /// <summary>
        /// Returns true only when dscl -authonly prints nothing but white space, and false when it
        /// prints any text. A failed run throws instead of returning false. The password is
        /// backslash-escaped rather than quoted, and logScript false keeps it out of the verbose
        /// log and any exception message.
        /// </summary>
        public bool ValidateLocalUserPassword(CancellationToken cancellationToken, string userName, string password)
        {
            try
            {
                return String.IsNullOrWhiteSpace(
                    RunScript(cancellationToken,
                        $"dscl /Local/Default -authonly {QuoteArgument(userName)} {EscapePassword(password)}", logScript: false));
            }
            catch (Exception)
            {
                Logger.Error("Unable to verify password for user " + userName);
                throw;
            }
        }

        public string FetchUserList(CancellationToken cancellationToken)
        {
            try
            {
                // Returns every user record as one text block, with records separated by a line
                // holding only a dash, which MacLocalAccountManager splits on.
                return RunScript(cancellationToken, "dscl . readall /users");
            }
            catch (Exception)
            {
                Logger.Error("Unable to fetch user list.");
                throw;
            }
        }

        public string FetchGroupList(CancellationToken cancellationToken)
        {
            try
            {
                return RunScript(cancellationToken, "dscl . readall /groups");
            }
            catch (Exception)
            {
                Logger.Error("Unable to fetch group list.");
                throw;
            }
        }

        public string FetchUser(CancellationToken cancellationToken, string userName)
        {
            try
            {
                // The name is single-quoted after the path, so jdoe becomes /users/'jdoe', which
                // the shell joins into one argument.
                return RunScript(cancellationToken, "dscl . read /users/" + QuoteArgument(userName));
            }
            catch (Exception)
            {
                Logger.Error("Unable to fetch user " + userName + ".");
                throw;
            }
        }

        public string FetchUserNameById(CancellationToken cancellationToken, int uid)
        {
            try
            {
                // Reinterpreting the value as unsigned means a negative id is passed in its
                // unsigned form, so -2 is passed as 4294967294.
                uint unsigned = (uint)uid;
                // id -P prints a passwd-style line, and cut keeps the text before the first colon,
                // the account name; the result still ends with a newline.
                return RunScript(cancellationToken, string.Format(@"id -P {0} | cut -d"":"" -f1", unsigned));
            }
            catch (Exception)
            {
                Logger.Error($"Unable to get user name for uid {uid}.");
                throw;
            }
        }

        public string FetchGroup(CancellationToken cancellationToken, string groupName)
        {
            try
            {
                return RunScript(cancellationToken, "dscl . read /groups/" + QuoteArgument(groupName));
            }
            catch (Exception)
            {
                Logger.Error("Unable to fetch group " + groupName + ".");
                throw;
            }
        }

        public string GetSidForUser(CancellationToken cancellationToken, string userName)
        {
            try
            {
                return RunScript(cancellationToken, "dsmemberutil getsid -U " + QuoteArgument(userName));
            }
            catch (Exception)
            {
                Logger.Error("Unable to get SID for user " + userName + ".");
                throw;
            }
        }

        public string GetSidForUserById(CancellationToken cancellationToken, int userId)
        {
            try
            {
                // A numeric id is formatted directly into the command; an int's text holds only
                // digits and a minus sign.
                return RunScript(cancellationToken, $"dsmemberutil getsid -u {userId}");
            }
            catch (Exception)
            {
                Logger.Error($"Unable to get SID for user {userId}.");
                throw;
            }
        }

        public string GetSidForGroup(CancellationToken cancellationToken, string groupName)
        {
            try
            {
                return RunScript(cancellationToken, "dsmemberutil getsid -G " + QuoteArgument(groupName));
            }
            catch (Exception)
            {
                Logger.Error("Unable to get SID for group " + groupName + ".");
                throw;
            }
        }

        public string GetSidForGroupById(CancellationToken cancellationToken, int groupId)
        {
            try
            {
                return RunScript(cancellationToken, $"dsmemberutil getsid -g {groupId}");
            }
            catch (Exception)
            {
                Logger.Error($"Unable to get SID for group {groupId}.");
                throw;
            }
        }

        /// <summary>
        /// The cut keeps what follows the first colon of dsmemberutil's output, and Trim drops
        /// spaces and the newline. Anything that is not an int leaves the result null rather than
        /// throwing. -s looks up a user SID, while GetIdForGroupBySid uses -S.
        /// </summary>
        public int? GetIdForUserBySid(CancellationToken cancellationToken, string userSid)
        {
            int? value = null;
            try
            {
                int id;
                if (int.TryParse(
                        RunScript(cancellationToken, "dsmemberutil getid -s " + QuoteArgument(userSid) + @" | cut -d"":"" -f2").Trim(),
                        out id))
                {
                    value = id;
                }
                return value;
            }
            catch (Exception)
            {
                Logger.Error($"Unable to get uid for sid '{userSid}'");
                throw;
            }
        }

        public int? GetIdForGroupBySid(CancellationToken cancellationToken, string groupSid)
        {
            int? value = null;
            try
            {
                int id;
                if (int.TryParse(RunScript(cancellationToken, "dsmemberutil getid -S " + QuoteArgument(groupSid) + @" | cut -d"":"" -f2").Trim(), out id))
                {
                    value = id;
                }
                return value;
            }
            catch (Exception)
            {
                Logger.Error($"Unable to get uid for sid '{groupSid}'");
                throw;
            }
        }

        public IDictionary<string, string> GetGlobalPasswordPolicy(CancellationToken cancellationToken)
        {
            try
            {
                // The result is RunPolicyScript's key=value map, which is empty when the output
                // has no well-formed pairs.
                return RunPolicyScript(cancellationToken, "pwpolicy -n /Local/Default -getglobalpolicy");
            }
            catch (Exception)
            {
                Logger.Error("Unable to get global password policy.");
                throw;
            }
        }

        public IDictionary<string, string> GetEffectivePasswordPolicyForUser(CancellationToken cancellationToken,
            string userName)
        {
            try
            {
                return RunPolicyScript(cancellationToken, "pwpolicy -u " + QuoteArgument(userName) + " --get-effective-policy");
            }
            catch (Exception)
            {
                Logger.Error("Unable to get effective password policy for user " + userName + ".");
                throw;
            }
        }

        public string FetchServiceList(CancellationToken cancellationToken)
        {
            try
            {
                return RunScript(cancellationToken, @"launchctl list");
            }
            catch(Exception)
            {
                Logger.Error("Unable to retrieve service list.");
                throw;
            }
        }

        public string FetchCompleteServiceState(CancellationToken cancellationToken)
        {
            try
            {
                return RunScript(cancellationToken, "launchctl dumpstate");
            }
            catch (Exception)
            {
                Logger.Error("Unable to retrieve complete service state.");
                throw;
            }
        }

        public string FetchRunningProcesses(CancellationToken cancellationToken)
        {
            try
            {
                // ps -axj lists all processes, including those without a controlling terminal, in
                // job-control format with parent process ids.
                return RunScript(cancellationToken, "ps -axj");
            }
            catch (Exception)
            {
                Logger.Error("Unable to retrieve running processes.");
                throw;
            }
        }

        public void CreateNewLocalUser(CancellationToken cancellationToken, string accountName, string homePath)
        {
            try
            {
                // The -home option is added only when homePath has text other than white space.
                if (!string.IsNullOrWhiteSpace(homePath))
                {
                    RunScript(cancellationToken, "sysadminctl -addUser " + QuoteArgument(accountName) + " -home " + QuoteArgument(homePath));
                }
                else
                {
                    RunScript(cancellationToken, "sysadminctl -addUser " + QuoteArgument(accountName));
                }
            }
            catch (Exception)
            {
                Logger.Error("Error creating new local user '" + accountName + "'.");
                throw;
            }
        }

        public void CreateNewLocalGroup(CancellationToken cancellationToken, string groupName)
        {
            try
            {
                // This is the only command in the class prefixed with sudo.
                RunScript(cancellationToken, "sudo dseditgroup -o create " + QuoteArgument(groupName));
            }
            catch (Exception)
            {
                Logger.Error("Error creating new local group '" + groupName + "'.");
                throw;
            }
        }

        public void AddLocalUserToGroup(CancellationToken cancellationToken, string groupName, string memberUserName)
        {
            try
            {
                // -a adds the quoted user to the quoted group, RemoveLocalUserFromGroup uses -d to
                // delete it, and -t user marks the member as a user record.
                RunScript(cancellationToken,
                    "dseditgroup -o edit -a " + QuoteArgument(memberUserName) + " -t user " + QuoteArgument(groupName));
            }
            catch (Exception)
            {
                Logger.Error("Error adding user '" + memberUserName + "' to group '" + groupName + "'.");
                throw;
            }
        }

        public void RemoveLocalUserFromGroup(CancellationToken cancellationToken, string groupName,
            string memberUserName)
        {
            try
            {
                RunScript(cancellationToken, "dseditgroup -o edit -d " + QuoteArgument(memberUserName) + " -t user " + QuoteArgument(groupName));
            }
            catch (Exception)
            {
                Logger.Error("Error removing user '" + memberUserName + "' from group '" + groupName + "'.");
                throw;
            }
        }

        public void SetLocalUserAccountProperty(CancellationToken cancellationToken, string accountName,
            string propertyName, string propertyValue)
        {
            try
            {
                // Writes the attribute on the local user record. All three parts are quoted, so a
                // value with spaces, such as a full name, stays one argument.
                RunScript(cancellationToken,
                    "dscl . -create /Users/" + QuoteArgument(accountName) + " " + QuoteArgument(propertyName) + " " + QuoteArgument(propertyValue));
            }
            catch (Exception)
            {
                Logger.Error("Error setting property '" + propertyName + "' for user '" + accountName + "'.");
                throw;
            }
        }

        public void SetLocalUserAccountPassword(CancellationToken cancellationToken, string accountName,
            string newPassword, string adminUser, string adminPassword)
        {
            try
            {
                // Collects the command's standard error. Because onError is passed, RunScript's
                // own error text stays empty, so success is judged from this builder.
                var error = new StringBuilder();
                // A password given as "-" is prompted for, so sysadminctl reads both from standard
                // input (a line each, in argument order) and neither shows in a process listing.
                RunScript(cancellationToken,
                    "printf '%s\\n' " + QuoteArgument(newPassword) + " " + QuoteArgument(adminPassword) + " | sysadminctl -resetPasswordFor " + QuoteArgument(accountName) + " -newPassword - -adminUser " +
                    QuoteArgument(adminUser) + " -adminPassword -", logScript: false, onError: s => error.AppendLine(s));
                var stderr = error.ToString();
                // Success is recognised only by the word Done in standard error. Anything else is
                // logged and turned into an exception, which the catch below logs again and
                // rethrows.
                if (!stderr.Contains("Done"))
                {
                    Logger.Error("Unable to set password. STDERR: " + stderr);
                    throw new Exception();
                }
            }
            catch (Exception)
            {
                Logger.Error("Error setting password for user '" + accountName + "'.");
                throw;
            }
        }

        public void SetLocalUserAccountPassword(CancellationToken cancellationToken, string accountName, string newPassword)
        {
            try
            {
                var error = new StringBuilder();
                // With service account support the reset uses the service account as admin through
                // sysadminctl, as in the four-argument overload; otherwise it uses dscl -passwd,
                // which is given no admin credentials.
                if(_serviceAccount.IsSupported)
                {
                    Logger.Info("Secure Token support enabled. Setting password with service account.");
                    RunScript(cancellationToken,
                                "printf '%s\\n' " + QuoteArgument(newPassword) + " " + QuoteArgument(_serviceAccount.GetPassword) + " | sysadminctl -resetPasswordFor " + QuoteArgument(accountName) + " -newPassword - -adminUser " +
                                QuoteArgument(_serviceAccount.Username) + " -adminPassword -", logScript: false, onError: s => error.AppendLine(s));
                    var stderr = error.ToString();
                    if (!stderr.Contains("Done"))
                    {
                        Logger.Error("Unable to set password. STDERR: " + stderr);
                        throw new Exception();
                    }

                }
                else
                {
                    Logger.Info("Secure Token support not enabled. Attempting to set password with legacy method.");
                    // The legacy path passes the password backslash-escaped instead of quoted, and
                    // treats any non-blank standard error as failure rather than looking for Done.
                    RunScript(cancellationToken, $@"dscl . -passwd /Users/{QuoteArgument(accountName)} {EscapePassword(newPassword)}", logScript: false, onError: s => error.AppendLine(s));
                    var stderr = error.ToString();
                    if (!string.IsNullOrWhiteSpace(stderr))
                    {
                        Logger.Error("Unable to set password. STDERR: " + stderr);
                        throw new Exception();
                    }
                }
            }
            catch (Exception)
            {
                Logger.Error("Error setting password for user '" + accountName + "'.");
                throw;
            }
        }

        public void EnableLocalUserAccount(CancellationToken cancellationToken, string accountName)
        {
            try
            {
                // -enableuser here and -disableuser in DisableLocalUserAccount change the
                // account's enabled state; a failed run surfaces as an exception from RunScript.
                RunScript(cancellationToken, "pwpolicy -u " + QuoteArgument(accountName) + " -enableuser");
            }
            catch (Exception)
            {
                Logger.Error("Unable to enable local user account '" + accountName + "'");
                throw;
            }
        }

        public void DisableLocalUserAccount(CancellationToken cancellationToken, string accountName)
        {
            try
            {
                RunScript(cancellationToken, "pwpolicy -u " + QuoteArgument(accountName) + " -disableuser");
            }
            catch (Exception)
            {
                Logger.Error("Unable to enable local user account '" + accountName + "'");
                throw;
            }
        }

        /// <summary>
        /// Returns standard output as lines each followed by NewLine, so output lines "a" and "b"
        /// give "a", newline, "b", newline. A caller-supplied onOutput or onError replaces the
        /// default collector, which leaves the returned text or the exception's error text empty
        /// for that stream.
        /// </summary>
        string RunScript(CancellationToken cancellationToken, string script, bool logScript = true, Action<string> onOutput = null, Action<string> onError = null)
        {
            var output = new StringBuilder();
            var error = new StringBuilder();
            // Default collectors skip null lines, so a null handed to the callback adds nothing.
            onOutput = onOutput ?? (s =>
            {
                if (s != null)
                {
                    output.AppendLine(s);
                }
            });
            onError = onError ?? (s =>
            {
                if (s != null)
                {
                    error.AppendLine(s);
                }
            });
            if (logScript)
            {
                Logger.Verbose("Running command '" + script + "'.");
            }
            // A false result from Script.Run becomes an exception carrying the collected standard
            // error. The script text is replaced by [hidden] when logScript is false.
            if (!Script.Run(script, _scriptTimeout, cancellationToken, onOutput: onOutput, onError: onError))
            {
                throw new Exception(string.Format("Error executing script '{0}': {1}", logScript ? script : "[hidden]", error));
            }
            return output.ToString();
        }

        /// <summary>
        /// Parses space-separated key=value tokens, so "minChars=8 usingHistory=3" gives minChars 8
        /// and usingHistory 3. A token that does not split into exactly two parts, such as "a=" or
        /// "a=b=c", is skipped. A repeated key keeps its last value, and a value containing spaces
        /// is cut at the first space.
        /// </summary>
        IDictionary<string, string> RunPolicyScript(CancellationToken cancellationToken, string script)
        {
            var properties = new Dictionary<string, string>();
            // RunScript sits outside the try, so a failed command propagates, while a parsing
            // exception is only logged and whatever was collected is returned.
            var attributes = RunScript(cancellationToken, script);
            try
            {
                foreach (
                    var parts in
                        attributes.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries)
                            .Select(att => att.Split(new[] {'='}, StringSplitOptions.RemoveEmptyEntries))
                            .Where(parts => parts.Length == 2))
                {
                    // The last token keeps RunScript's trailing newline, which int.TryParse later
                    // accepts as trailing white space.
                    properties[parts[0]] = parts[1];
                }
            }
            catch (Exception)
            {
                Logger.Error("Unable to parse policy info: " + attributes.Trim());
            }
            return properties;
        }

        StringBuilder EscapePassword(String password)
        {
            var sb = new StringBuilder();
            foreach(var c in password)
            {
                if(!char.IsLetterOrDigit(c))
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
            return sb;
        }

        /// <summary>
        /// Wraps the value in single quotes and rewrites each embedded quote as '\'' (close,
        /// escaped quote, reopen), so O'Neil becomes 'O'\''Neil'. A null value becomes the empty
        /// argument ''.
        /// </summary>
        static string QuoteArgument(string value)
        {
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }
    }
}
