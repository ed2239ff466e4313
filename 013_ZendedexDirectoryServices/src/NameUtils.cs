/*
 * Converts between dotted DNS names and DC-style distinguished names by plain string splitting.
 */
namespace Zendedex.DirectoryServices
{
	public static class NameUtils
	{
		/// <summary>
		/// "corp.example" gives "DC=corp,DC=example"; empty labels are kept as "DC=".
		/// </summary>
		public static string GetDistinguishedNameFromDns(string strDNS)
		{
			//Replace "." with ",DC="
			string[] strSplit = strDNS.Split('.');
			string ret = "";
			for (int i = 0; i < strSplit.Length; ++i)
			{
				if (i > 0)
				{
					ret += string.Format(",DC={0}", strSplit[i]);
				}
				else
				{
					ret += string.Format("DC={0}", strSplit[i]);
				}
			}
			return ret;
		}
		/// <summary>
		/// Splits on every ',' and '=' without handling escapes and keeps only upper-case CN and DC
		/// values, so "CN=Users,DC=corp,DC=example" gives "Users.corp.example".
		/// </summary>
		public static string GetDnsFromDistinguishedName(string distinguishedName)
		{
			string[] strSplit = distinguishedName.Split(',');

			string dns = "";
			foreach (var name in strSplit)
			{
				string[] strSubSplit = name.Split('=');
				if (strSubSplit[0] == "CN" || strSubSplit[0] == "DC")
				{
					if (dns.Length > 0)
					{
						dns += string.Format(".{0}", strSubSplit[1]);
					}
					else
					{
						dns = strSubSplit[1];
					}
				}
			}
			return dns;
		}
	}
}
