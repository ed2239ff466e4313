/*
 * Gathers macOS hardware, OS and system-configuration inventory. The constructor runs
 * system_profiler for the hardware and software data types and stores each "key: value" line of
 * output in one shared dictionary. It also reads the short host name and the wait limit. The three
 * explicit Collect methods then read the values they need from that dictionary and throw when a
 * required key is missing. Domain name, SID and bit count are instead read by shell commands each
 * time a collector is called, and these fall back to an empty string or 64 on failure.
 */
using Elderen;
using Elderen.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Zendedex.Agent.Common;
using Zendedex.Agent.Common.Configuration;
using Zendedex.Agent.Common.Inventory;
using Zendedex.Agent.Common.Runtime;
using Unity;

namespace Zendedex.Agent.Mac.Inventory
{
    /// <summary>
    /// One class is exported under all three collector interfaces, so the same cached
    /// system_profiler data serves hardware, OS and system-config collection.
    /// </summary>
    [Export(typeof(IInventoryCollector<HardwareInfo>))]
    [Export(typeof(IInventoryCollector<OSInfo>))]
    [Export(typeof(IInventoryCollector<SystemConfig>))]
    public class MacBasicInventoryCollector : IInventoryCollector<HardwareInfo>, IInventoryCollector<OSInfo>,
        IInventoryCollector<SystemConfig>
    {
        /// <summary>
        /// Wait limit passed to every Script.Run call in this class. The constructor never sets it
        /// below 10000 ms.
        /// </summary>
        private readonly int _dataCollectionMaxWaitPeriodMs;
        /// <summary>
        /// Filled by HandleStdOutLine from both system_profiler runs. A key that appears twice
        /// keeps the last value written.
        /// </summary>
        private readonly Dictionary<string, string> _machineSettings = new Dictionary<string, string>();
        /// <summary>
        /// Configuration key for the wait limit. The timeout log messages also quote it so the
        /// setting can be found.
        /// </summary>
        private readonly string MaxWaitKey = "tmsInventoryCollectionMaxWaitPeriodMs";
        /// <summary>
        /// Read once in the constructor; SystemConfig collection reuses it without running the
        /// command again.
        /// </summary>
        private readonly string _hostName;

        /// <summary>
        /// All system_profiler parsing and the host-name lookup block here, so construction
        /// finishes only after these commands return or time out.
        /// </summary>
        public MacBasicInventoryCollector()
        {
            IConfiguration config =
                ServiceLocation.DefaultUnityContainer.Resolve<ILocalConfigurationManager>().GetConfiguration("agentconfig");
            // A missing configuration or a value below 10000 gives 10000; for example, 5000
            // becomes 10000 and 30000 stays 30000.
            _dataCollectionMaxWaitPeriodMs = Math.Max(10000, config?.GetValue<int>(MaxWaitKey) ?? 0);

            // Both runs write to the same dictionary, and gathering failures are only logged, so
            // missing data surfaces later as exceptions from Collect.
            GatherInfoForDataType("SPHardwareDataType");
            GatherInfoForDataType("SPSoftwareDataType");

            // GetHostName keeps rerunning hostname -s until it gets non-blank output or an
            // exception is thrown.
            _hostName = GetHostName();
        }

        /// <summary>
        /// Each key is required and a missing or unparsable value throws a plain Exception. "Model
        /// Name" becomes ModelId, "Model Identifier" becomes ModelNumber, and the memory text is
        /// converted to bytes.
        /// </summary>
        HardwareInfo IInventoryCollector<HardwareInfo>.Collect()
        {
            Logger.Verbose("Starting HardwareInfo data collector.");
            string buff;
            // The value must parse as a GUID as well as be present.
            if (!_machineSettings.TryGetValue("Hardware UUID", out buff) ||
                !Guid.TryParse(buff, out System.Guid hardwareId))
            {
                throw new Exception("Unable to obtain Hardware UUID information.");
            }

            if (!_machineSettings.TryGetValue("Model Name", out string modelName))
            {
                throw new Exception("Unable to obtain Model Name information.");
            }

            if (!_machineSettings.TryGetValue("Model Identifier", out string modelNumber))
            {
                throw new Exception("Unable to obtain Model Identifier information.");
            }

            if (!_machineSettings.TryGetValue("Memory", out string memory))
            {
                throw new Exception("Unable to obtain Memory information.");
            }

            // The count must parse as an Int32; text such as "two" fails the check.
            if (!_machineSettings.TryGetValue("Number of Processors", out buff) ||
                !Int32.TryParse(buff, out int processorCount))
            {
                throw new Exception("Unable to obtain processor count information.");
            }

            if (!_machineSettings.TryGetValue("Serial Number (system)", out string serialNumber))
            {
                throw new Exception("Unable to obtain Serial Number information.");
            }

            Logger.Verbose("Completed HardwareInfo data collection.");
            return new HardwareInfo
            {
                HardwareId = hardwareId,
                ModelId = modelName,
                ModelNumber = modelNumber,
                PhysicalMemorySize = ConvertMemorySize(memory),
                ProcessorCount = processorCount,
                SerialNumber = serialNumber
            };
        }

        /// <summary>
        /// Only the two version keys are required. The bit count comes from a fresh uname call that
        /// never throws and defaults to 64.
        /// </summary>
        OSInfo IInventoryCollector<OSInfo>.Collect()
        {
            Logger.Verbose("Starting OSInfo collector.");

            if (!_machineSettings.TryGetValue("System Version", out string systemVersion))
            {
                throw new Exception("Unable to obtain System Version information.");
            }

            if (!_machineSettings.TryGetValue("Kernel Version", out string kernelVersion))
            {
                throw new Exception("Unable to obtain Kernel Version information.");
            }

            // For example, "macOS 12.6 (21G115)" gives caption "macOS" and version "12.6".
            ParseVersionString(systemVersion, out string caption, out string version);

            Logger.Verbose("Completed OSInfo data collection.");
            return new OSInfo
            {
                Caption = caption,
                KernelVersion = kernelVersion,
                Version = version,
                BitCount = GetBitCount(),
                
            };
        }

        /// <summary>
        /// Domain name and SID are fetched before the required-key checks, so their commands run
        /// even when this method then throws. Both return an empty string rather than failing.
        /// </summary>
        SystemConfig IInventoryCollector<SystemConfig>.Collect()
        {
            Logger.Verbose("Starting SystemConfig data collector.");
            string domainName = GetDomainName();
            string sid = GetSid();
            if (!_machineSettings.TryGetValue("Boot Volume", out string bootVolume))
            {
                throw new Exception("Unable to obtain Boot Volume information.");
            }

            if (!_machineSettings.TryGetValue("Computer Name", out string computerName))
            {
                throw new Exception("Unable to obtain Computer Name information.");
            }

            Logger.Verbose("Completed SystemConfig data collection.");
            return new SystemConfig
            {
                BootDevice = bootVolume,
                HostName = _hostName,
                ComputerName = computerName,
                DomainName = domainName,
                Sid = sid
            };
        }

        /// <summary>
        /// Leaves both outputs empty for blank input or input with fewer than two words. A leading
        /// "OS X" is rewritten first, so "OS X 10.11.6 (15G31)" gives "macOS" and "10.11.6".
        /// </summary>
        private void ParseVersionString(string systemVersionString, out string caption, out string version)
        {
            caption = string.Empty;
            version = string.Empty;

            if (!string.IsNullOrWhiteSpace(systemVersionString))
            {
                if (systemVersionString.StartsWith("OS X", StringComparison.Ordinal))
                {
                    systemVersionString = systemVersionString.Replace("OS X", "macOS");
                }

                string[] versions =
                    systemVersionString.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                if (versions.Length > 1)
                {
                    caption = versions[0];
                    version = versions[1];
                }
            }
        }

        /// <summary>
        /// Expects exactly "number unit"; for example, "16 GB" gives 16 × 1024³ = 17179869184. A
        /// different token count or an unparsable number returns 0.
        /// </summary>
        private long ConvertMemorySize(string reportedMemorySize)
        {
            const double baseSize = 1024;
            long retVal = 0;

            if (!string.IsNullOrWhiteSpace(reportedMemorySize))
            {
                string[] memory = reportedMemorySize.Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);
                // Text without a space, such as "16GB", splits into one token and yields 0.
                if (memory.Length == 2)
                {
                    uint order = 0;
                    // Unit matching is exact and case-sensitive. An unlisted unit such as "GiB"
                    // leaves order at 0, so the number is taken as bytes.
                    switch (memory[1])
                    {
                        case "PB":
                            order = 5;
                            break;
                        case "TB":
                            order = 4;
                            break;
                        case "GB":
                            order = 3;
                            break;
                        case "MB":
                            order = 2;
                            break;
                        case "KB":
                            order = 1;
                            break;
                        case "B":
                            order = 0;
                            break;
                    }

                    if (double.TryParse(memory[0], out double memVal))
                    {
                        // The cast drops any fraction of a byte; for example, "1.5 GB" gives
                        // 1610612736.
                        retVal = (long) (memVal * Math.Pow(baseSize, order));
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Runs system_profiler for one data type and feeds its standard output to HandleStdOut.
        /// Exceptions are logged and swallowed so the constructor continues.
        /// </summary>
        private void GatherInfoForDataType(string dataType)
        {
            try
            {
                Logger.Verbose("Started gathering of data of type " + dataType + '.');
                // A false return is logged as a timeout, with a hint naming the configuration key.
                if (!Script.Run("/usr/sbin/system_profiler " + dataType,
                    _dataCollectionMaxWaitPeriodMs,
                    CancellationToken.None,
                    HandleStdOut))
                {
                    Logger.Warning("Timed out gathering data of type " + dataType + ". Maybe adjust '" + MaxWaitKey +
                                   "' in configuration file.");
                }
                else
                {
                    Logger.Verbose("Completed gathering of data of type " + dataType + '.');
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Failed to gather data of type " + dataType + '.');
            }
        }

        /// <summary>
        /// Output can hold many lines, so it is read line by line and each line is handed to
        /// HandleStdOutLine.
        /// </summary>
        private void HandleStdOut(string output)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(output))
                {
                    using (StringReader reader = new StringReader(output))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            HandleStdOutLine(line);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Failed to process STDOUT: " + output);
            }
        }

        /// <summary>
        /// Keeps only lines with exactly one non-empty part on each side of a colon. "Model Name:
        /// MacBook Pro" is stored, a header like "Hardware Overview:" gives one part and is
        /// skipped, and a value containing a colon gives three parts and is also skipped.
        /// </summary>
        private void HandleStdOutLine(string line)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    string[] lineParts = line.Split(new[] {':'}, StringSplitOptions.RemoveEmptyEntries);
                    if (lineParts.Length == 2)
                    {
                        string key = lineParts[0].Trim();
                        string val = lineParts[1].Trim();
                        // The indexer overwrites any earlier value for the same key instead of
                        // throwing on duplicates.
                        _machineSettings[key] = val;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Failed to process STDOUT line: " + line);
            }
        }

        /// <summary>
        ///     Obtains the domain name of the AD if bound to one otherwise returns an empty string.
        /// </summary>
        private string GetDomainName()
        {
            Logger.Verbose("Starting DomainName data collector.");
            StringBuilder sb = new StringBuilder();
            // Reads the directory-service search path and keeps lines containing "/Active". sed
            // then keeps the segment after "/Active Directory/"; for example, "/Active
            // Directory/CORP/All Domains" becomes "CORP".
            string cmd = "/usr/bin/dscl /Search -read / CSPSearchPath | grep /Active | sed 's:\\/Active Directory/\\([^/[:space:]]*\\)/.*:\\1:'";

            try
            {
                // Each non-blank stdout chunk is trimmed and appended with no separator. If
                // several lines match, their names run together in the result.
                if (!Script.Run(cmd, _dataCollectionMaxWaitPeriodMs, CancellationToken.None,
                    (string output) =>
                    {
                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            sb.Append(output.Trim());
                        }
                    },
                    (string errorOutput) =>
                    {
                        if (!string.IsNullOrWhiteSpace(errorOutput))
                        {
                            Logger.Error("Error obtaining AD domain information. {0}", errorOutput);
                        }
                    }))
                {
                    Logger.Error("Timed out waiting for Domain Name data. Maybe adjust '" + MaxWaitKey +
                                 "' in configuration file.");
                }
                else
                {
                    Logger.Verbose("Completed DomainName data collection.");
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Error getting computer domain name.");
            }

            // Empty when the machine is not bound, the command fails, or it times out.
            return sb.ToString();
        }

        /// <summary>
        ///     Obtains the local domain SID of the device using dsmemberutil.
        /// </summary>
        private string GetSid()
        {
            Logger.Verbose("Starting Sid data collector.");
            StringBuilder sb = new StringBuilder();

            // Asks dsmemberutil for the SID of user id 501; the local domain part is then cut out
            // of it.
            string cmd = "dsmemberutil getsid -u 501";

            try
            {
                if (!Script.Run(cmd, _dataCollectionMaxWaitPeriodMs, CancellationToken.None,
                    (string output) =>
                    {
                        if (!string.IsNullOrWhiteSpace(output))
                        {
                            // Machine SID returned: BEC97B18-B668-4144-B236-0F4D6269BD51-501
                            //          Return Value: BEC97B18-B668-4144-B236-0F4D6269BD51

                            string trimmedOutput = output.Trim();
                            // Strip off the RID and the dash separating
                            string[] parts = trimmedOutput.Split('-');
                            // Only the trailing "-RID" is cut off; output without a dash is kept
                            // unchanged.
                            if (parts.Length > 0)
                            {
                                string sidSegment = string.Format("-{0}", parts[parts.Length - 1]);

                                // Each output chunk is handled separately and appended, so the
                                // result is the concatenation of the processed chunks.
                                sb.Append(trimmedOutput.EndsWith(sidSegment) ? trimmedOutput.Remove(trimmedOutput.Length - sidSegment.Length) : trimmedOutput);
                            }
                        }
                    },
                    (string errorOutput) =>
                    {
                        if (!string.IsNullOrWhiteSpace(errorOutput))
                        {
                            Logger.Error("Error obtaining sid information. {0}", errorOutput);
                        }
                    }))
                {
                    Logger.Error("Timed out waiting for Sid data. Maybe adjust '" + MaxWaitKey +
                                 "' in configuration file.");
                }
                else
                {
                    Logger.Verbose("Completed Sid data collection.");
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Error getting computer SID.");
            }

            return sb.ToString();
        }

        private int GetBitCount()
        {
            Logger.Verbose("Starting BitCount data collector.");
            // A one-element array lets the callback replace the default of 64 that is returned
            // when the command fails or prints nothing.
            int[] retVal = {64}; // default to 64

            try
            {
                // -m is for machine hardware name which helps determine bit count
                if (!Script.Run("uname -m", _dataCollectionMaxWaitPeriodMs, CancellationToken.None,
                    (string output) =>
                    {
                        if (output == null)
                        {
                            return;
                        }

                        // Any output containing "64" counts as 64-bit; for example, "x86_64" and
                        // "arm64" give 64 and "i386" gives 32. When there are several chunks, the
                        // last one decides.
                        if (-1 == output.IndexOf("64", StringComparison.OrdinalIgnoreCase))
                        {
                            retVal[0] = 32;
                        }
                        else
                        {
                            retVal[0] = 64;
                        }
                    },
                    (string errorOutput) =>
                    {
                        if (!string.IsNullOrWhiteSpace(errorOutput))
                        {
                            Logger.Error("Error obtaining bit count from uname -m: \"{0}\".", errorOutput);
                        }
                    }))
                {
                    Logger.Error("Timed out waiting for BitCount data. Maybe adjust '" + MaxWaitKey +
                                 "' in configuration file.");
                }
                else
                {
                    Logger.Verbose("Completed BitCount data collection.");
                }
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Error getting bit count.");
            }

            return retVal[0];
        }

        /// <summary>
        /// Gets the Hostname reported by hostname -s.
        /// </summary>
        private string GetHostName()
        {
            string hostName = null;

            try
            {
                // The loop repeats the command after a timeout or blank output. Only an exception
                // ends it while the name is still blank, and the method then returns null.
                do
                {
                    if (!Script.Run("hostname -s", _dataCollectionMaxWaitPeriodMs, CancellationToken.None,
                        (string s) =>
                        {
                            // Keeps the first non-blank chunk so later output cannot replace it.
                            if (string.IsNullOrWhiteSpace(hostName))
                            {
                                hostName = s;
                            }
                        }))
                    {
                        Logger.Error("Timed out waiting for Hostname data. Maybe adjust '" + MaxWaitKey +
                                     "' in configuration file.");
                    }
                    else
                    {
                        Logger.Verbose("Completed Hostname data collection.");
                    }
                } while (string.IsNullOrWhiteSpace(hostName));
            }
            catch (Exception e)
            {
                Logger.Exception(e, "Error getting host name.");
            }

            return hostName;
        }
    }
}
