/*
 * Exception for a directory property that was not found, carrying the entry's Path and the
 * PropertyName; both are plain settable properties that the thrower fills in after construction.
 */
using System;
using System.Runtime.Serialization;

namespace Zendedex.DirectoryServices.Clients
{
	[Serializable]
	public class DirectoryEntryPropertyNotFoundException : Exception
	{
		public string Path { get; set; }
		public string PropertyName { get; set; }

		public DirectoryEntryPropertyNotFoundException() { }
		public DirectoryEntryPropertyNotFoundException(string message) : base(message) { }
		public DirectoryEntryPropertyNotFoundException(string message, Exception inner) : base(message, inner) { }
		protected DirectoryEntryPropertyNotFoundException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) { }
	}
}
