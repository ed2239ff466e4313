/*
 * Decides whether a file passes a Mach-O header filter by reading the header through an
 * IMachOExecutableHelper and comparing CPU type, file type and flags against the contract.
 * Directories pass without checks, while non-regular files and files whose header can't be read
 * fail. A contract field whose TestValue is zero is not checked, so a contract with all three at
 * zero passes any readable header.
 */
using Elderen;
using Elderen.Data.Contracts.Agent.ClientItems;
using Elderen.Data.Contracts.Agent.FileInventory.Filters;
using Elderen.Diagnostics;
using System;
using System.IO;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.FileInventory.MachO;
using Unity;

namespace Zendedex.Agent.FileInventory.Filters
{
	[Export(typeof(IFileFilterMatch<MachOHeaderFilterContract>))]
	public sealed class MachOHeaderFilterMatch : IFileFilterMatch<MachOHeaderFilterContract>
	{
		private readonly IMachOExecutableHelper _executableHelper;

		/// <summary>
		/// The parameterless constructor used for injection resolves the helper from the default
		/// Unity container.
		/// </summary>
		[InjectionConstructor]
		public MachOHeaderFilterMatch() : this(ServiceLocation.DefaultUnityContainer.Resolve<IMachOExecutableHelper>())
		{
		}

		public MachOHeaderFilterMatch(IMachOExecutableHelper executableHelper)
		{
			_executableHelper = executableHelper ?? throw new ArgumentNullException("executableHelper");
		}

		public bool DoesFilterApply(FileFilterBaseContract contract, string path)
		{
			if (contract == null)
			{
				throw new ArgumentNullException("contract");
			}
			if (string.IsNullOrWhiteSpace(path))
			{
				throw new ArgumentNullException("path");
			}

			MachOHeaderFilterContract machOHeaderFilterContract = contract as MachOHeaderFilterContract;
			if (machOHeaderFilterContract == null)
			{
				throw new ArgumentException("Contract is not of type MachOHeaderFilterContract.");
			}
			if (Directory.Exists(path))
			{
				Logger.Verbose("Path '" + path + "' is a directory. Skipping.");
				return true;
			}
			if (!_executableHelper.VerifyFileIsRegularFile(path))
			{
				Logger.Verbose("File '" + path + "' is not a regular file and thus won't be processed.");
				return false;
			}
			MachHeader header = _executableHelper.GetHeaderForExecutable(path);
			if (header == null)
			{
				Logger.Verbose("Unable to get header for '" + path + "'.");
				return false;
			}
			if (machOHeaderFilterContract.CpuType.TestValue != 0L)
			{
				Logger.Verbose(string.Format("Matching CpuType {0} and test value {1}.", header.CpuType, machOHeaderFilterContract.CpuType.TestValue));
				if (machOHeaderFilterContract.CpuType.TestValue != (uint)header.CpuType)
				{
					return false;
				}
			}
			if (machOHeaderFilterContract.FileType.TestValue != 0L)
			{
				Logger.Verbose(string.Format("Matching FileType {0} and test value {1}.", header.FileType, machOHeaderFilterContract.FileType.TestValue));
				if (machOHeaderFilterContract.FileType.TestValue != (uint)header.FileType)
				{
					return false;
				}
			}
			// Flags are masked with CompareValue and the result compared to TestValue, and
			// CompareEquals picks whether a match or a mismatch passes. With CompareValue 0x4,
			// TestValue 0x4 and header flags 0x85, 0x85 & 0x4 = 0x4, so the flags match and the
			// method returns CompareEquals.
			if (machOHeaderFilterContract.Flags.TestValue != 0L)
			{
				Logger.Verbose(string.Format("Matching Flags {0} and test value {1}.", header.Flags, machOHeaderFilterContract.Flags.CompareValue));
				bool flagsMatch = ((uint)header.Flags & machOHeaderFilterContract.Flags.CompareValue) == machOHeaderFilterContract.Flags.TestValue;
				// This result is returned directly, as the flags are the last field tested.
				return machOHeaderFilterContract.Flags.CompareEquals == flagsMatch;
			}
			return true;
		}
	}
}
