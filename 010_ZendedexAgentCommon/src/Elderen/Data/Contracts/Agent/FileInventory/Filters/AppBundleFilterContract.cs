/*
 * A file filter client item that matches application bundles by folder settings and by values read
 * from the bundle's Contents/Info.plist. Each Info value pairs a string with a CompareOption, and
 * an empty Value places no limit.
 */
using System.Runtime.Serialization;
using Elderen.Data.Contracts.Agent.ClientItems;

namespace Elderen.Data.Contracts.Agent.FileInventory.Filters
{
    /// <summary>
    /// Matches application bundles by folder name and place and by the values of their
    /// Contents/Info.plist.
    /// </summary>
    [DataContract(Namespace = DataContractNamespaces.Agent)]
    public class AppBundleFilterContract : FileFilterBaseContract
    {
        /// <summary>
        /// A plain string with no compare option of its own, unlike the Info values below.
        /// </summary>
        [DataMember]
        public string BundleName { get; set; }

        /// <summary>
        /// Like every reference member here, it has no initializer, so it is null when the XML
        /// omits it.
        /// </summary>
        [DataMember]
        public string BundlePath { get; set; }

        /// <summary>
        /// Defaults to false when the XML omits it; together with BundlePath it sets where bundles
        /// are looked for.
        /// </summary>
        [DataMember]
        public bool BundlePathSubdir { get; set; }

        /// <summary>LSApplicationCategoryType.</summary>
        [DataMember]
        public ComparableStringValue InfoAppCategory { get; set; }

        /// <summary>CFBundleIdentifier.</summary>
        [DataMember]
        public ComparableStringValue InfoBundleIdentifier { get; set; }

        /// <summary>CFBundleName.</summary>
        [DataMember]
        public ComparableStringValue InfoBundleName { get; set; }

        /// <summary>CFBundleVersion.</summary>
        [DataMember]
        public ComparableStringValue InfoBundleVersion { get; set; }

        /// <summary>CFBundleShortVersionString.</summary>
        [DataMember]
        public ComparableStringValue InfoBundleVersionShort { get; set; }

        /// <summary>CFBundleExecutable.</summary>
        [DataMember]
        public ComparableStringValue InfoExecutableFile { get; set; }

        /// <summary>CFBundleGetInfoString.</summary>
        [DataMember]
        public ComparableStringValue InfoGetInfoString { get; set; }

        /// <summary>LSMinimumSystemVersion.</summary>
        [DataMember]
        public ComparableStringValue InfoMinSysVersion { get; set; }
    }
}
