/*
 * Exception whose MissingFilterIds property carries filter IDs; none of its constructors sets that
 * property, so callers assign it.
 */
using System;

namespace Zendedex.Agent.FileInventory.Exceptions
{
	[Serializable]
	public class InventoryMissingFilterException : Exception
	{
		public Guid[] MissingFilterIds { get; set; }

		public InventoryMissingFilterException()
		{
		}

		public InventoryMissingFilterException(string message) : base(message)
		{
		}

		public InventoryMissingFilterException(string message, Exception inner) : base(message, inner)
		{
		}
	}
}
