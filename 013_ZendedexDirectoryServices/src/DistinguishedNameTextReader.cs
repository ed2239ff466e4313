/*
 * Reads a distinguished name one character at a time, resolving backslash escapes and reporting
 * through IsEscaped whether the character just returned came from one.
 */
namespace Zendedex.DirectoryServices
{
	using System;
	using System.IO;
	using Elderen.Extensions;

	public sealed class DistinguishedNameTextReader : IDisposable
	{
		private readonly TextReader _inner;
		private string _escape;

		/// <summary>
		/// True when the last character read came from an escape, such as "\," or "\2C".
		/// </summary>
		public bool IsEscaped { get; private set; }

		public DistinguishedNameTextReader(TextReader inner)
		{
			_inner = inner ?? throw new ArgumentNullException(nameof(inner));
		}

		public DistinguishedNameTextReader(string dn) : this(new StringReader(dn))
		{
		}

		/// <summary>
		/// A backslash itself is never returned. If the next character is a special one, it is
		/// returned as it is. Otherwise two characters are gathered and the first element of
		/// FromHexString on them is returned. End of input gives -1 and drops any unfinished
		/// escape.
		/// </summary>
		public int Read()
		{
			var ch = 0;
			IsEscaped = false;

			while ((ch = _inner.Read()) != -1)
			{
				var c = (char)ch;

				if (_escape != null)
				{
					if (DistinguishedNameEscape.IsUnEscapeChar(c))
					{
						_escape = null;
						IsEscaped = true;
						return ch;
					}

					_escape += c;
					if (_escape.Length != 2)
					{
						continue;
					}

					ch = _escape.FromHexString()[0];
					_escape = null;
					IsEscaped = true;

					return ch;
				}

				if (c == '\\')
				{
					_escape = string.Empty;
				}
				else
				{
					break;
				}
			}

			return ch;
		}

		public void Dispose()
		{
			_inner.Dispose();
		}
	}
}
