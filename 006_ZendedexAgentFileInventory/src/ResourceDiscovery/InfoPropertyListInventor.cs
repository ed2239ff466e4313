/*
 * Attaches an Info property list to a resource. A regular file is first searched for an embedded
 * property list section through the helper. If the file parsed as Mach-O but had no such section,
 * the path is walked upward to the nearest enclosing .app or .xpc directory, and that bundle's
 * list is used. An app bundle directory goes straight to the bundle lookup. Anything else, or a
 * lookup that finds nothing, returns false with the inventory unchanged.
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
    /// Inventory the embedded Info.plist file.
    /// </summary>
    [Export("InfoPropertyListInventor", typeof(IInventor))]
    public sealed class InfoPropertyListInventor : IInventor
    {
        #region Fields

        private readonly IMachOExecutableHelper _executableHelper;

        #endregion Fields

        #region Constructors

        [InjectionConstructor]
        // ReSharper disable once UseNameofExpression
        public InfoPropertyListInventor() : this(Elderen.ServiceLocation.DefaultUnityContainer.Resolve<IMachOExecutableHelper>())
        {
        }

        public InfoPropertyListInventor(IMachOExecutableHelper executableHelper)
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

            var isAppBundle = Utility.ApplicationBundle.IsDirectoryApplicationBundle(filePath);

            // Check for when file is not an app bundle (directory) or regular file (only supported file types for detections)
            var fileInUse = (isAppBundle) ? Directory.Exists(filePath) : File.Exists(filePath);
            if (!fileInUse) return false;

            Common.PropertyLists.PropertyList propertyList;

            if (!isAppBundle)
            {
                propertyList =
                    _executableHelper.GetEmbeddedPropertyListForExecutable(filePath, out bool isExecutable);

                // The upward search runs only when isExecutable is true, meaning a Mach-O header
                // was read; other files never get a list.
                if (propertyList == null && isExecutable) propertyList = GetAppBundlePropertyListByPath(filePath);
            }
            else
            {
                propertyList = GetAppBundlePropertyListByPath(filePath);
            }

            if (propertyList == null) return false;

            fileResource.AddPropertyList(propertyList);
            return true;
        }

        /// <summary>
        /// Example: "/Applications/Foo.app/Contents/MacOS/Foo" gets a trailing separator, and then
        /// each separator from the end is tested for the four characters before it: "/Foo", "acOS",
        /// "ents", then ".app", so "/Applications/Foo.app" is looked up.
        /// </summary>
        private static Common.PropertyLists.PropertyList GetAppBundlePropertyListByPath(string filePath)
        {
            try
            {
                // Go up the directory chain to parse info.plist for app path
                if (filePath[filePath.Length - 1] != Path.DirectorySeparatorChar)
                    filePath += Path.DirectorySeparatorChar;
                // The added separator lets a path that is itself the bundle, such as "/x/Foo.app",
                // match at its own end.
                var pos = filePath.LastIndexOf(Path.DirectorySeparatorChar);

                // pos >= 4 keeps Substring(pos - 4, 4) inside the string.
                while (pos >= 4)
                {
                    var ext = filePath.Substring(pos - 4, 4);
                    // Ordinal comparison is case-sensitive, so ".APP" does not match.
                    if (ext.Equals(".app", StringComparison.Ordinal) || ext.Equals(".xpc", StringComparison.Ordinal))
                        break;
                    pos = filePath.LastIndexOf(Path.DirectorySeparatorChar, pos - 1);
                }

                // Didn't find directory
                if (pos <= 4) return null;

                // The bundle directory is everything before the matching separator, without that
                // separator.
                return Utility.PropertyList.GetPropertyListForApplicationBundlePath(filePath.Substring(0, pos));
            }
            catch (Exception ex)
            {
                // Exceptions are logged and give null.
                Logger.Exception(ex, $"Unable to retrieve Info.plist in application bundle for executable '{filePath}'.");
            }

            return null;
        }

        #endregion IInventor implementation
    }
}
