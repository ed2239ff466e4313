/*
 * Adds the parsed Mach-O header of a file to its resource inventory, using the injected helper;
 * files that are missing, directories or not Mach-O give false and leave the inventory unchanged.
 */
using System;
using System.IO;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.FileInventory.Events;
using Zendedex.Agent.FileInventory.MachO;
using Unity;

namespace Zendedex.Agent.FileInventory.ResourceDiscovery
{
    /// <summary>
    /// Retrieve the Mach-O file header from files that appear to be Mach-O executable binaries.
    /// </summary>
    [Export("ExecutableFileInventor", typeof(IInventor))]
    public sealed class ExecutableFileInventor : IInventor
    {
        #region Fields

        private readonly IMachOExecutableHelper _executableHelper;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Resolves the helper from the default container when none is passed; the second
        /// constructor throws on null.
        /// </summary>
        [InjectionConstructor]
        // ReSharper disable once UseNameofExpression
        public ExecutableFileInventor() : this(Elderen.ServiceLocation.DefaultUnityContainer.Resolve<IMachOExecutableHelper>())
        {
        }

        public ExecutableFileInventor(IMachOExecutableHelper executableHelper)
        {
            // ReSharper disable once UseNameofExpression
            _executableHelper = executableHelper ?? throw new ArgumentNullException("executableHelper");
        }

        #endregion Constructors

        #region IInventor implementation

        /// <summary>
        /// A blank path or a null resource throws instead of returning false; no exceptions are
        /// caught here, though the header read already logs and swallows its own.
        /// </summary>
        public bool InventoryFile(string filePath, ResourceInventory fileResource)
        {
            // ReSharper disable once UseNameofExpression
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException("filePath");

            // ReSharper disable once UseNameofExpression
            if (fileResource == null) throw new ArgumentNullException("fileResource");

            if (!File.Exists(filePath)) return false;

            var machOHeader = _executableHelper.GetHeaderForExecutable(filePath);
            // Null means unknown magic, a short read or an unreadable file.
            if (machOHeader == null) return false;

            fileResource.AddMachOHeader(machOHeader);
            return true;
        }

        #endregion IInventor implementation
    }
}
