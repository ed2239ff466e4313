/*
 * Adds an executable's embedded signature bytes to the resource inventory, together with whether
 * the signature verifies, using the injected Mach-O helper for both steps.
 */
using System;
using System.IO;
using Elderen.Diagnostics;
using Zendedex.Agent.Common.Events;
using Zendedex.Agent.Common.Runtime;
using Zendedex.Agent.FileInventory.Events;
using Zendedex.Agent.FileInventory.MachO;
using Unity;
using Utility = Zendedex.Agent.FileInventory.Utility;

namespace Zendedex.Agent.FileInventory.ResourceDiscovery
{
    /// <summary>
    /// Inventory the embedded digital signature.
    /// </summary>
    [Export("DigitalSignatureInventor", typeof(IInventor))]
    public sealed class DigitalSignatureInventor : IInventor
    {
        #region Fields

        private readonly IMachOExecutableHelper _executableHelper;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// The parameterless constructor resolves the helper from the default container; the other
        /// one rejects a null helper.
        /// </summary>
        [InjectionConstructor]
        // ReSharper disable once UseNameofExpression
        public DigitalSignatureInventor() : this(Elderen.ServiceLocation.DefaultUnityContainer.Resolve<IMachOExecutableHelper>())
        {
        }

        public DigitalSignatureInventor(IMachOExecutableHelper executableHelper)
        {
            // ReSharper disable once UseNameofExpression
            _executableHelper = executableHelper ?? throw new ArgumentNullException("executableHelper");
        }

        #endregion Constructors

        #region IInventor implementation

        public bool InventoryFile(string filePath, ResourceInventory fileResource)
        {
            // ReSharper disable once UseNameofExpression
            if (string.IsNullOrWhiteSpace(filePath)) throw new ArgumentNullException("filePath");

            // ReSharper disable once UseNameofExpression
            if (fileResource == null) throw new ArgumentNullException("fileResource");

            // File.Exists is false for directories, so app bundle directories and missing paths
            // return false without touching the helper.
            if (!File.Exists(filePath)) return false;

            try
            {
                var signature = _executableHelper.GetEmbeddedDigitalSignatureForExecutable(filePath);
                // No signature, including for files that are not Mach-O, means false and no entry.
                if (signature == null) return false;

                // Verification runs only after bytes were found, and the result is stored even
                // when false, so an invalid signature still yields an entry and true.
                var signatureValid = _executableHelper.VerifyExecutableSignature(filePath);

                fileResource.AddRawDigitalSignature(signature, signatureValid);
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the helper are logged and reported as false.
                Logger.Warning("Unable to get digital signature for file {0}: {1}", filePath, ex);
            }

            return false;
        }

        #endregion IInventor implementation
    }
}
