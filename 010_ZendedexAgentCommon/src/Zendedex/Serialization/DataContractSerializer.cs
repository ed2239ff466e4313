using System.IO;
using System.Xml;
using Elderen.Data.Contracts.Agent.ClientItems;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex.Serialization
{
    /// <summary>
    /// Data contract XML to objects. A client item contract (<see cref="IClientItemContract"/> or a
    /// base of it) is read as the contract type its root element names, as the client item does.
    /// </summary>
    [Export(typeof(IDataContractSerializer))]
    public sealed class DataContractSerializer : IDataContractSerializer
    {
        public T Deserialize<T>(string xml)
        {
            if (typeof(IClientItemContract).IsAssignableFrom(typeof(T)) && (typeof(T).IsInterface || typeof(T).IsAbstract))
                return (T)new ClientItem { Xml = xml }.InnerContract;

            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
            using (var reader = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                return (T)serializer.ReadObject(reader);
        }
    }
}
