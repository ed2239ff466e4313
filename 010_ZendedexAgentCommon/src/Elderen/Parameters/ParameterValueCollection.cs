using System;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent;

namespace Elderen.Parameters
{
    /// <summary>
    /// The parameter values of a command run, in order.
    /// </summary>
    [CollectionDataContract(Namespace = DataContractNamespaces.Agent, ItemName = "ParameterValue")]
    public class ParameterValueCollection : Collection<ParameterValue>
    {
        /// <summary>
        /// True when a parameter of that name (case-insensitive, the first one) holds a T; no
        /// conversion is made, so an int asked for as long is not found.
        /// </summary>
        public bool TryGetParameterValue<T>(string name, out T value)
        {
            foreach (ParameterValue parameter in this)
            {
                if (parameter != null && string.Equals(parameter.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (parameter.Value is T typed)
                    {
                        value = typed;
                        return true;
                    }
                    break;
                }
            }

            value = default(T);
            return false;
        }
    }
}
