using System.Linq;
using System.Xml;

namespace Elderen.Utils
{
    public static class XmlUtils
    {
        /// <summary>Removes the characters XML cannot hold from <paramref name="value"/>; true when it had any.</summary>
        public static bool CleanXmlValue(ref string value)
        {
            if (value == null || value.All(XmlConvert.IsXmlChar))
                return false;
            // A valid surrogate pair is kept; lone surrogates and control characters are dropped.
            var builder = new System.Text.StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                if (i + 1 < value.Length && XmlConvert.IsXmlSurrogatePair(value[i + 1], value[i]))
                    builder.Append(value[i]).Append(value[++i]);
                else if (XmlConvert.IsXmlChar(value[i]))
                    builder.Append(value[i]);
            }
            value = builder.ToString();
            return true;
        }
    }
}
