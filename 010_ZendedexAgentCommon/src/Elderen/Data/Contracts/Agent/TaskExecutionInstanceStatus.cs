/*
 * Carries a task instance's outcome back to the server through NotifyTaskStatus, repeating its
 * InstanceId and CommandId with a state, any exception message and its output values.
 */
using System;
using System.Runtime.Serialization;
using Elderen.Parameters;

namespace Elderen.Data.Contracts.Agent
{
    /// <summary>
    /// The state of a task instance as reported back to the server.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class TaskExecutionInstanceStatus
    {
        [DataMember]
        public Guid InstanceId { get; set; }

        [DataMember]
        public Guid CommandId { get; set; }

        [DataMember]
        public RemoteTaskInstanceState InstanceState { get; set; }

        [DataMember]
        public string ExceptionMessage { get; set; }

        [DataMember]
        public ParameterValueCollection OutputValues { get; set; }
    }

    /// <summary>
    /// Serialized by member name, so renaming a member changes what the server reads.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public enum RemoteTaskInstanceState
    {
        [EnumMember]
        Scheduled = 0,

        [EnumMember]
        Completed = 1,

        [EnumMember]
        Canceled = 2
    }
}
