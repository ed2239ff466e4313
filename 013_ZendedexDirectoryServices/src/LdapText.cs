/*
 * Puts a backslash before every '/', so "a/b" becomes "a\/b".
 */
namespace Zendedex.DirectoryServices
{
	public static class LdapText
	{
		public static string Escape(string text)
		{
			return text.Replace("/", "\\/");
		}
	}
}
