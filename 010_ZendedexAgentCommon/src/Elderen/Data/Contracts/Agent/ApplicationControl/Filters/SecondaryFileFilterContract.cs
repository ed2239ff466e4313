/*
 * A file filter client item whose only data of its own is a list of the item ids of other file
 * filters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.ApplicationControl.Filters
{
    /// <summary>A filter that refers to other file filters.</summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class SecondaryFileFilterContract : FileFilterBaseContract
    {
        /// <summary>
        /// DataContractSerializer does not run field initializers, so this list is empty only on
        /// instances built in code; XML without this element leaves it null.
        /// </summary>
        [DataMember]
        public List<Guid> FilterIds { get; set; } = new List<Guid>();
    }
}
