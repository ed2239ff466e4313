/*
 * Resolves a SID string into an account name, domain and RID by running directory service
 * command-line tools through Script.Run, each with a two second timeout. Resolve chains the calls.
 * It caches a machine SID prefix in a static field, maps the SID to a UUID, and maps the UUID to a
 * user name. It then either treats the account as local, when the SID starts with the prefix, or
 * reads the account's domain. Instances come only from Resolve, which returns one even on failure.
 */
using Elderen.Diagnostics;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Zendedex.Agent.Common;

namespace Zendedex.Agent.ApplicationControl
{
  public class SecurityIdentifierDetails
  {
    private static string _machineId;

    private string _sid;
    private string _domain;
    private string _accountName;
    private SidNameUse _sidNameUse;

    private SecurityIdentifierDetails() { } //Create security identifiers through the resolve methods

    public string Domain { get => _domain; private set => _domain = value; }
    public string AccountName { get => _accountName; private set => _accountName = value; }
    public SidNameUse SidNameUse { get => _sidNameUse; private set => _sidNameUse = value; }
    public string Sid { get => _sid; private set => _sid = value; }

    /// <summary>
    /// The part after the last dash, so S-1-5-21-10-20-30-1001 gives 1001. Null when Sid is null or
    /// empty.
    /// </summary>
    public string Rid
    {
      get
      {
        if (string.IsNullOrEmpty(Sid)) return null;

        var parts = Sid.Split('-');
        return parts[parts.Length - 1];
      }
    }

    public override string ToString()
    {
      return Sid.ToString();
    }

    public static SecurityIdentifierDetails Resolve(string sid)
    {
      const int TIMEOUT_VAL = 2 * 1000;

      try
      {
        // Kept in the static field for later calls. If the command prints nothing, the field stays
        // unset and the lookup is tried again on the next call.
        if (_machineId == null || _machineId.Length == 0)
        {
          StringBuilder machineSid = new StringBuilder();

          Script.Run("dsmemberutil getsid -u 501", TIMEOUT_VAL, CancellationToken.None, output =>
          {
            if (!string.IsNullOrWhiteSpace(output))
            {
              string trimOutput = output.Trim();
              var parts = trimOutput.Split('-');
              if (parts.Length > 0)
              {
                // Strips the final dash part: S-1-5-21-10-20-30-1000 becomes S-1-5-21-10-20-30,
                // the prefix that local SIDs share.
                string removeString = string.Format("-{0}", parts[parts.Length - 1]);
                machineSid.Append(trimOutput.EndsWith(removeString) ? trimOutput.Remove(trimOutput.Length - removeString.Length) : trimOutput);
                if (machineSid.ToString().Length > 0)
                  _machineId = machineSid.ToString();
              }
            }
          }, errorOutput => { if (!string.IsNullOrWhiteSpace(errorOutput)) { Logger.Error("Error obtaining machine sid information. {0}", errorOutput); } });
        }

        StringBuilder userUUID = new StringBuilder();
        StringBuilder userName = new StringBuilder();
        StringBuilder accountDomain = new StringBuilder();

        // An invalid SID short-circuits, so no command runs with it and the method falls through
        // to the Unknown result.
        var ret = IsValidSid(sid) && Script.Run(string.Format("dsmemberutil getuuid -S {0}", sid), TIMEOUT_VAL, CancellationToken.None, output =>
        {
          if (!string.IsNullOrWhiteSpace(output))
          {
            var trim = output.Trim();
            userUUID.Append(trim);
          }
        }, errorOutput => { if (!string.IsNullOrWhiteSpace(errorOutput)) { Logger.Error("Unable to determine user uuid. Error output: {0}", errorOutput); } });

        if (ret && userUUID.Length > 0)
          ret = Script.Run(string.Format("dscl /Search -search /Users GeneratedUID {0} | xargs | sed 's/\\s*GeneratedUID.*//'", ShellQuote(userUUID.ToString())), TIMEOUT_VAL, CancellationToken.None, output =>
         {
           if (!string.IsNullOrWhiteSpace(output))
           {
             var trim = output.Trim();
             userName.Append(trim);
           }
         }, errorOutput => { if (!string.IsNullOrWhiteSpace(errorOutput)) { Logger.Error("Error obtaining user name for generated uid. Error output: {0}", errorOutput); } });

        if (ret && userName.Length > 0)
        {
          if (_machineId != null && _machineId.Length > 0 && sid.StartsWith(_machineId, StringComparison.OrdinalIgnoreCase))
          {
            Logger.Info("Returning a new security local user identifier");
            return new SecurityIdentifierDetails() { Sid = sid, SidNameUse = SidNameUse.SidTypeUser, AccountName = userName.ToString(), Domain = Environment.MachineName };
          }

          ret = Script.Run(string.Format("dscl /Search -read /Users/{0} | sed -n -e '/^PrimaryNTDomain/p'", ShellQuote(userName.ToString())), TIMEOUT_VAL, CancellationToken.None, output =>
          {
            if (!string.IsNullOrWhiteSpace(output))
            {
              var trim = output.Trim();
              accountDomain.Append(trim);
            }
          }, errorOutput => { if (!string.IsNullOrWhiteSpace(errorOutput)) { Logger.Error("Error obtaining user domain information. Error output: {0}", errorOutput); } });

          if (ret)
          {
            // The domain command succeeded but printed nothing, so Domain falls back to Unknown.
            if (accountDomain.Length == 0)
              accountDomain.Append("Unknown");
            Logger.Info("Returning a new security identifier");
            return new SecurityIdentifierDetails() { Sid = sid, SidNameUse = SidNameUse.SidTypeUser, AccountName = userName.ToString(), Domain = accountDomain.ToString() };
          }
          else
          {
            Logger.Error("Unable to resolve user details for sid: " + sid);
          }
        }
      }
      catch (Exception ex)
      {
        Logger.Exception(ex, "Unable to resolve SID details.");
      }

      // Reached after an exception, an invalid SID or empty lookup output. The result keeps the
      // SID with AccountName Unknown and a null Domain.
      Logger.Error("Returning sid with unknown name");
      return new SecurityIdentifierDetails() { Sid = sid, SidNameUse = SidNameUse.SidTypeUser, AccountName = "Unknown" };
    }

    private static bool IsValidSid(string sid)
    {
      // Needs S, a number and at least one more dash-number group, in either letter case: S-1-5-18
      // matches, S-1 does not.
      return !string.IsNullOrEmpty(sid) && Regex.IsMatch(sid, @"^S-\d+(-\d+)+$", RegexOptions.IgnoreCase);
    }

    private static string ShellQuote(string value)
    {
      // Wraps the value in single quotes and turns each embedded quote into '\'' so the shell
      // reads it literally: a'b becomes 'a'\''b'.
      return "'" + value.Replace("'", "'\\''") + "'";
    }

    /// <summary>
    /// Records a key: value line into the caller's dictionary, and a repeated key keeps the last
    /// value. Blank lines, and lines that do not split on ':' into exactly two non-empty parts, are
    /// ignored. So Name: x is stored but a:b:c is not.
    /// </summary>
    private static void HandleStdOutLine(string line, ref Dictionary <string/*key*/, string/*value*/> keyVals)
    {
      try
      {
        if (string.IsNullOrWhiteSpace(line))
          return;
        var parts = line.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2)
          return;
        var key = parts[0].Trim();
        var val = parts[1].Trim();

        keyVals[key] = val;

        return;
      }
      catch (Exception ex)
      {
        Logger.Exception(ex, "Failed to process STDOUT line: " + line);
      }
    }
  }
}
