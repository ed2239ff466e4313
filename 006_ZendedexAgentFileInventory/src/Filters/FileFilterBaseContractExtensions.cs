using System;
using System.Collections.Generic;
using Elderen;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.ClientItems;
using Unity;

namespace Zendedex.Agent.FileInventory.Filters
{
    public static class FileFilterBaseContractExtensions
    {
        /// <summary>
        /// Holds cached instances of file filters.
        /// </summary>
        private static readonly Dictionary<Type, IFileFilterMatch> FilterMatches = new Dictionary<Type, IFileFilterMatch>();

        /// <summary>
        /// Determines if this filter applies at the given path.
        /// </summary>
        /// <param name="contract">Contract containing information about filters.</param>
        /// <param name="path">The path to check.</param>
        /// <returns>True if the filter is a match.</returns>
        internal static bool DoesFilterApply(this FileFilterBaseContract contract, string path)
        {
            Type contractType = contract.GetType();

            IFileFilterMatch filter;
            // The lock guards the shared cache, since several threads may evaluate filters at
            // once.
            lock (FilterMatches)
            {
                if (!FilterMatches.TryGetValue(contractType, out filter))
                {
                    // The matcher is keyed by the runtime type of the contract, so a derived
                    // contract needs its own registration.
                    Type t = typeof(IFileFilterMatch<>).MakeGenericType(contract.GetType());

                    // Each resolved matcher is cached and reused for every later contract of that
                    // type, so matchers must not hold per-call state.
                    FilterMatches[contractType] = filter = (IFileFilterMatch)ServiceLocation.DefaultUnityContainer.Resolve(t);
                }
            }

            return filter.DoesFilterApply(contract, path);
        }
    }
}
