/*
 * Exception for a directory entry that could not be bound, raised by DirectoryEntryFactory for COM
 * errors other than not-found, with Path holding the object path that failed.
 */
using System;
using System.Runtime.Serialization;
using Zendedex.Exceptions;

namespace Zendedex.DirectoryServices.Clients
{
	[Serializable]
	public class DirectoryEntryBindException : ReceiverException, IDirectoryEntryBindException
	{
		public string Path { get; set; }

		public DirectoryEntryBindException() { }
		public DirectoryEntryBindException(string message) : base(message) { }
		public DirectoryEntryBindException(string message, Exception inner) : base(message, inner) { }
		protected DirectoryEntryBindException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) { }
	}
}
