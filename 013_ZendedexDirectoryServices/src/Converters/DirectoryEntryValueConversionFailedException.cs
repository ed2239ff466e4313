/*
 * Exception for a directory value that could not be converted, carrying the raw Value, the
 * TargetType it was meant to become and the PropertyName it came from; all three are settable
 * after construction.
 */
using System;
using System.Runtime.Serialization;

namespace Zendedex.DirectoryServices.Converters
{
	[Serializable]
	public class DirectoryEntryValueConversionFailedException : Exception
	{
		public object Value { get; set; }
		public Type TargetType { get; set; }
		public string PropertyName { get; set; }

		public DirectoryEntryValueConversionFailedException() { }
		public DirectoryEntryValueConversionFailedException(string message) : base(message) { }
		public DirectoryEntryValueConversionFailedException(string message, Exception inner) : base(message, inner) { }
		protected DirectoryEntryValueConversionFailedException(
			SerializationInfo info,
			StreamingContext context) : base(info, context) { }
	}
}
