/*
 * Defines the directory entry abstraction and a helper for reading one property.
 */
namespace Zendedex.DirectoryServices.Clients
{
	using System;
	using System.Security.Principal;
	using Elderen;
	using Zendedex.DirectoryServices.Constants;

	public interface IDirectoryEntry : IDisposable, INativeObject
	{
		Guid Guid { get; }
		string DistinguishedName { get; }
		string SchemaClassName { get; }
		string Path { get; }
		IDirectoryEntry Parent { get; }
		string Name { get; }
		IPropertyCollection Properties { get; }
		SecurityIdentifier ObjectSid { get; }
	}

	public static class IDirectoryEntryExtensions
	{
		/// <summary>
		/// Returns null when the property is absent, otherwise a Ref around its Value, so a present
		/// property whose Value is null is still told apart from a missing one.
		/// </summary>
		public static Ref<object> TryGetProperty(this IDirectoryEntry de, string propertyName)
		{
			var (isFound, propValue) = de.Properties.TryGetValue(propertyName);
			if (!isFound)
			{
				return null;
			}
			return new Ref<object>(propValue.Value);
		}
	}
}
