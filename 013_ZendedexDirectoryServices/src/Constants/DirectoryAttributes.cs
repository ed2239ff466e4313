/*
 * Holds fixed Guid identifiers for a set of directory attributes and objects. Each getter parses
 * its constant string into a new Guid on every call, so repeated reads return equal values and
 * nothing is cached. The class has only static members and keeps no state.
 */
namespace Zendedex.DirectoryServices.Constants
{
	using System;

	public class DirectoryAttributes
	{
		public static Guid DN => new Guid("1da37976-d404-4e38-b5e5-5eb512743dc6");
		public static Guid objectClass => new Guid("611fc725-cf74-4ab1-b6f6-b7e08cd722f6");
		public static Guid objectGuid => new Guid("91f5361a-a109-4470-b4e0-d60c9483b586");
		public static Guid objectCategory => new Guid("917214d8-158c-49ef-8daa-a259c978db80");
		public static Guid name => new Guid("fc9a52ed-b422-4430-9614-9b36bd3a3729");
		public static Guid displayName => new Guid("c223888f-4068-4489-8b39-119665155197");
		public static Guid classSchema => new Guid("a03d7e8d-0e4c-4882-9363-3f9cc8ab7fa6");
		public static Guid PreW2KDomain => new Guid("19b323f2-c673-47ee-a32d-45f6941082b6");
		public static Guid Sid => new Guid("e8f61614-a480-4bcd-8897-3180bdedd3cb");
		public static Guid sAMAccountName => new Guid("5e028de0-9653-4a3f-9013-1ae406b43987");
		public static Guid SchemaContainer => new Guid("5e91dab3-57c8-460b-b901-7a30687d611b");
		public static Guid CommonName => new Guid("b0e213c6-0389-4492-a5b4-ae6529fa19a6");
	}
}
