using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    /// <summary>A wrapper whose members read and write the XML element it is attached to.</summary>
    public abstract class XElementAttachable
    {
        public XElement Element { get; set; }
    }
}
