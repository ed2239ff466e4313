namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="IPropertyCollection" /> 
    /// </summary>
    public interface IPropertyCollection
    {
        /// <summary>
        /// The this
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="IPropertyValueCollection"/></returns>
        IPropertyValueCollection this[string propertyName] { get; }

        /// <summary>
        /// The Count
        /// </summary>
        int Count { get; }

        /// <summary>
        /// The PropertyNames
        /// </summary>
        string[] PropertyNames { get; }

        /// <summary>
        /// The Contains
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="bool"/></returns>
        bool Contains(string propertyName);

        /// <summary>
        /// The GetPagedReader
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="IDirectoryEntryPagedPropertyReader"/></returns>
        IDirectoryEntryPagedPropertyReader GetPagedReader(string propertyName);

        /// <summary>
        /// The TryGetValue
        /// </summary>
        /// <param name="propertyName">The propertyName<see cref="string"/></param>
        /// <returns>The <see cref="(bool found, IPropertyValueCollection)"/></returns>
        (bool found, IPropertyValueCollection) TryGetValue(string propertyName);
    }
}
