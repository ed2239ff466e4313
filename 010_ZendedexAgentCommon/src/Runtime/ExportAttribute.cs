using System;

namespace Zendedex.Agent.Common.Runtime
{
    /// <summary>
    /// Marks a class that AgentEnvironment registers in the service locator under the contract
    /// type (and name, when one is given).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(Type contractType) : this(null, contractType) { }

        public ExportAttribute(string contractName, Type contractType)
        {
            ContractName = contractName;
            ContractType = contractType;
        }

        public string ContractName { get; }

        public Type ContractType { get; }
    }
}
