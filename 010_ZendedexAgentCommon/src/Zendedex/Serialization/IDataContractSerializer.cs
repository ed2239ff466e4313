namespace Zendedex.Serialization
{
    public interface IDataContractSerializer
    {
        /// <summary>Reads <typeparamref name="T"/> from its data contract XML; for a client item contract interface, the contract type named by the root element.</summary>
        T Deserialize<T>(string xml);
    }
}
