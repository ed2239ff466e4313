/*
 * Exception reporting a filter contract this agent can't evaluate, its message naming the
 * contract's full type name.
 */
using Elderen.Data.Contracts.Agent.ClientItems;
using System;

namespace Zendedex.Agent.FileInventory.Filters
{
	public class UnsupportedFileFilterException : Exception
	{
		public UnsupportedFileFilterException(FileFilterBaseContract contract) : base("This agent doesn't support filters of type " + contract.GetType().FullName + ".")
		{
		}
	}
}
