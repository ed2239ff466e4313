/*
 * Exception for a directory object that does not exist. DirectoryEntryFactory raises it for
 * extended error 8333 and sets Path, and it shares IDirectoryEntryBindException with the general
 * bind failure.
 */
using System;
using System.Runtime.Serialization;
using Zendedex.Exceptions;

namespace Zendedex.DirectoryServices.Clients
{
	[Serializable]
	public class DirectoryEntryNotFoundException : SenderException, IDirectoryEntryBindException
	{
		public string Path { get; set; }

		public DirectoryEntryNotFoundException() { }
		public DirectoryEntryNotFoundException(string message) : base(message) { }
		public DirectoryEntryNotFoundException(string message, Exception inner) : base(message, inner) { }
		protected DirectoryEntryNotFoundException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) { }
	}
}
