using System.IO;
using System.Xml;

namespace Zendedex.NETStandardShim.Xml
{
    /// <summary>
    /// An XmlDocument for signed XML: whitespace is kept as written (signatures depend on it), no
    /// external resource is resolved, and DTDs are refused.
    /// </summary>
    public class XmlDocumentShim : XmlDocument
    {
        public XmlDocumentShim()
        {
            PreserveWhitespace = true;
            XmlResolver = null;
        }

        public override void LoadXml(string xml)
        {
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = XmlReader.Create(new StringReader(xml), settings))
            {
                Load(reader);
            }
        }
    }
}
