/*
 * Wraps a property list file of agent settings, with typed getters and setters that read and
 * change the loaded list in memory; changes reach disk only through Save. The file is opened in
 * the constructor, and both opening and saving retry on IOException with a growing delay.
 */
using Zendedex.Agent.Common.PropertyLists;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;

namespace Zendedex.Agent.ApplicationControl
{
    public sealed class NativeAgentConfiguration
    {
        private FileInfo _configurationPListFile;
        private PropertyList _propertyList;

        public string BaseUrl
        {
            get { return _propertyList.GetValueForKey<string>("base_url", string.Empty); }
            set { _propertyList.Set("base_url", value); }
        }

        public Guid MachineId
        {
            // An absent or unparsable value yields Guid.Empty rather than an exception.
            get { var result = Guid.Empty; Guid.TryParse(_propertyList.GetValueForKey<string>("machine_id", string.Empty), out result); return result; }
            set { _propertyList.Set("machine_id", value.ToString()); }
        }

        public DateTimeOffset LastUpdated
        {
            get { return _propertyList.GetValueForKey<DateTimeOffset>("last_updated", DateTimeOffset.MinValue); }
            set { _propertyList.Set("last_updated", value); }
        }

        public Guid[] EnabledPolicies
        {
            // Each stored entry becomes a Guid through its string form, so a malformed entry
            // throws FormatException. A missing key gives an empty array.
            get { return _propertyList.GetValueForKey<IEnumerable<object>>("enabled_policies", new object[0]).Select(policyId => new Guid(policyId.ToString())).ToArray(); }
            set { _propertyList.SetArray("enabled_policies", value.Select(policyId => policyId.ToString())); }
        }

        public Guid ServerId
        {
            get { var result = Guid.Empty; Guid.TryParse(_propertyList.GetValueForKey<string>("server_id", string.Empty), out result); return result; }
            set { _propertyList.Set("server_id", value.ToString()); }
        }

        public string ClientItemsDb
        {
            get { return _propertyList.GetValueForKey<string>("client_items_db", string.Empty); }
            set { _propertyList.Set("client_items_db", value); }
        }

        public NativeAgentConfiguration(FileInfo configurationPListFile)
        {
            // A null argument throws at once. Otherwise the list is loaded here, so the file must
            // be readable when the object is built.
            _configurationPListFile = configurationPListFile ?? throw new ArgumentNullException("configurationPListFile");
            _propertyList = Open();
        }

        public void Save()
        {
            Save(_propertyList);
        }
        /// <summary>
        /// Makes up to ten attempts. After each of the first nine IOException failures the wait
        /// grows by 15 ms (15, 30, ... 135 ms, 675 ms in total), and the tenth failure is rethrown.
        /// Other exceptions are not retried.
        /// </summary>
        private void Save(PropertyList plist)
        {
            var attemptsLeft = 10;
            var msDelay = 0;
            while (true)
            {
                try
                {
                    plist.Save();
                }
                catch (IOException)
                {
                    if (--attemptsLeft <= 0) throw;
                    msDelay += 15;
                    Thread.Sleep(msDelay);
                    continue;
                }
                break;
            }
        }
        /// <summary>
        /// Same retry schedule as Save, applied to opening the file.
        /// </summary>
        private PropertyList Open()
        {
            var attemptsLeft = 10;
            var msDelay = 0;
            PropertyList ret;
            while (true)
            {
                try
                {
                    ret = PropertyList.Open(_configurationPListFile.FullName, true);
                }
                catch (IOException)
                {
                    if (--attemptsLeft <= 0) throw;
                    msDelay += 15;
                    Thread.Sleep(msDelay);
                    continue;
                }
                break;
            }
            return ret;
        }
    }
}
