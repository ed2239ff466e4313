namespace Zendedex.DirectoryServices
{
	using System;
	using System.Text;

	/// <summary>
	/// Escapes and classifies characters for the value part of a distinguished name component.
	/// </summary>
	public static class DistinguishedNameEscape
	{
		public const string EscapeChars = "\"#+,;<=>\\";
		public const string UnEscapeChars = " \"#+,;<=>\\";

		/// <summary>
		/// Checks that character should be escaped
		/// </summary>
		/// <param name="ch">Character</param>
		/// <returns>Should be escaped</returns>
		public static bool IsEscapeChar(char ch)
		{
			// Space is deliberately absent here, so Escape never escapes spaces, even leading or
			// trailing ones.
			return EscapeChars.IndexOf(ch) != -1;
		}
		/// <summary>
		/// Checks that character could be unescaped
		/// </summary>
		/// <param name="ch">Character</param>
		/// <returns>Coudl be unescaped</returns>
		public static bool IsUnEscapeChar(char ch)
		{
			// Includes space, so a reader accepts "\ " as an escaped space even though Escape
			// never produces it.
			return UnEscapeChars.IndexOf(ch) != -1;
		}

		/// <summary>
		/// Escape DN part value (value should be unescaped, e.g. after IO read)
		/// </summary>
		/// <param name="source">Part value</param>
		/// <returns>Escaped value ready</returns>
		public static string Escape(string source)
		{
			// Null and empty input come back unchanged rather than as an empty string.
			if (string.IsNullOrEmpty(source))
			{
				return source;
			}

			var sb = new StringBuilder();
			foreach (var ch in source)
			{
				if (IsEscapeChar(ch))
				{
					// Double blackslashes
					if (ch == '\\')
					{
						sb.Append(@"\\");
					}
					else
					{
						// Every other special character gets a single backslash prefix, e.g. "a,b"
						// becomes "a\,b".
						sb.Append($"\\{ch}");
					}
				}
				else
				{
					sb.Append(ch);
				}
			}

			return sb.ToString();
		}
	}
}
