using System.Xml.Linq;

namespace Zendedex.Agent.FileInventory.ResourceDiscovery
{
    /// <summary>Turns a resourceDiscoverer element from the server into the XML of an inventory event.</summary>
    public interface IResourceDiscoverer
    {
        string BuildDiscoveryXml(XElement discovererXml);
    }
}
