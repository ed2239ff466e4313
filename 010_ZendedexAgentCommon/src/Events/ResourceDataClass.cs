/*
 * Builds an XML fragment of resource data. ResourceDataClass appends row and filter children and
 * an isAdditive flag to its element, and each ResourceDataClassRow appends resourceRef and
 * resourceTypeKey children to its own row element. All three types write through the Element they
 * inherit, so that element must be set before any call.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace Zendedex.Agent.Common.Events
{
    public class ResourceDataClass : XElementAttachable
    {
        public ResourceDataClassRow AddRow()
        {
            var element = new XElement("row");
            Element.Add(element);

            // The returned row wraps the new child, so anything added through it lands inside this
            // element.
            return new ResourceDataClassRow {Element = element};
        }

        private XElement AddFilter()
        {
            var element = new XElement("filter");
            Element.Add(element);
            return element;
        }

        public XElement AddFilter(string pszFilter)
        {
            var result = AddFilter();
            result.Value = pszFilter;
            return result;
        }

        public void SetIsAdditive(bool isAdditive)
        {
            // bool.ToString writes "True" or "False" with a capital letter, unlike the lowercase
            // "true" that ResourceTypeKey.Create writes.
            Element.SetAttributeValue("isAdditive", isAdditive.ToString());
        }

        public int GetRowCount()
        {
            // Counts every child element, filters included. For example, two rows and one filter
            // give 3.
            return Element.Elements().Count();
        }
    }

    public class ResourceDataClassRow : XElementAttachable
    {
        public XElement AddResourceRef(string pszColName, int dwRef)
        {
            // A ref of 0 adds nothing and returns null, so callers must handle a null result.
            if (dwRef == 0)
                return null;

            var result = new XElement("resourceRef");
            Element.Add(result);

            result.SetAttributeValue("col", pszColName);
            result.SetAttributeValue("ref", dwRef);

            return result;
        }

        /// \brief	Add a resource type key...
        /// 
        /// \param	guidRTK	The global unique identifier RTK.
        /// \param	guidRT	The global unique identifier RT.
        /// 
        /// \return	The new resource type key.
        public XElement AddResourceTypeKey(string pszColName, Guid guidRTK, Guid guidRT, bool create=true)
        {
            var result = new XElement("resourceTypeKey");
            Element.Add(result);
            
            result.SetAttributeValue("col", pszColName);
            // The "B" format wraps the hyphenated GUID in braces.
            result.SetAttributeValue("guid", guidRTK.ToString("B"));
            result.SetAttributeValue("resourceTypeGuid", guidRT.ToString("B"));
            // When create is false, the attribute is left out rather than written as false.
            if (create) result.SetAttributeValue("create", "true");
            
            return result;
        }
    }

    public class ResourceTypeKey : XElementAttachable
    {
        public bool Create
        {
            set
            {
                // Setting false never removes an existing create attribute. Setting true writes
                // the lowercase "true" that XAttribute produces for a bool.
                if (!value) return;
                Element.SetAttributeValue("create", true);
            }
        }
    }
}
