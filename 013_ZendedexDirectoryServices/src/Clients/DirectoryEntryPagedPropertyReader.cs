using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;

namespace Zendedex.DirectoryServices.Clients
{
    /// <summary>
    /// Defines the <see cref="DirectoryEntryPagedPropertyReader" /> 
    /// </summary>
    public sealed class DirectoryEntryPagedPropertyReader : IDirectoryEntryPagedPropertyReader
    {
        /// <summary>
        /// Defines the _propertyValues
        /// </summary>
        private readonly IPropertyValueCollection _propertyValues;

        /// <summary>
        /// Defines the _createEntrySearcherFunc
        /// </summary>
        private readonly Func<string, IDirectorySearcher> _createEntrySearcherFunc;

        /// <summary>
        /// Gets the Values
        /// </summary>
        public IEnumerable<object> Values
        {
            get
            {
                // Below 1000 values the loaded collection is returned as is; at 1000 or more the
                // attribute is read again in ranges, because the loaded set may hold only the
                // first slice.
                if (_propertyValues.Count >= 1000)
                {
                    var allValues = new List<object>();
                    var complete = false;
                    var done = false;
                    // Ranges are 500 values wide: 0-499, then 500-999, then 1000-1499 and so on.
                    var size = 500;
                    var start = 0;
                    var end = start + (size - 1);
                    do
                    {
                        // After a range request has missed, the upper bound becomes "*" so the
                        // next request asks for everything from start onward.
                        var last = complete ? "*" : $"{end}";
                        var rangedPropertyName = $"{_propertyValues.PropertyName};range={start}-{last}";
                        // Each range gets its own searcher, which is disposed before the next
                        // request.
                        using (var searcher = _createEntrySearcherFunc(rangedPropertyName))
                        {
                            var result = searcher.FindAll().FirstOrDefault();
                            // A missing result, or a response without the exact ranged key,
                            // switches to the open-ended form; start is not advanced, so the open
                            // request begins at the same offset. A miss of the open-ended request
                            // itself ends the loop, as asking again would get the same answer.
                            if (result == null || !result.Properties.Contains(rangedPropertyName))
                            {
                                done = complete;
                                complete = true;
                                continue;
                            }
                            var pagedValues = result.Properties[rangedPropertyName];
                            allValues.AddRange(pagedValues);
                            // Otherwise the loop ends after an open-ended request has returned values.
                            if (complete)
                            {
                                done = true;
                            }
                        }
                        if (!complete)
                        {
                            // The next window starts right after the last one, e.g. 500-999 after
                            // 0-499.
                            start = end + 1;
                            end = start + (size - 1);
                        }
                    } while (!done);
                    return allValues;
                }
                return _propertyValues;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DirectoryEntryPagedPropertyReader"/> class.
        /// </summary>
        /// <param name="propertyValues">The propertyValues<see cref="IPropertyValueCollection"/></param>
        /// <param name="createEntrySearcherFunc">The createEntrySearcherFunc<see cref="Func{string, IDirectorySearcher}"/></param>
        public DirectoryEntryPagedPropertyReader(IPropertyValueCollection propertyValues, Func<string, IDirectorySearcher> createEntrySearcherFunc)
        {
            _propertyValues = propertyValues ?? throw new ArgumentNullException(nameof(propertyValues));
            _createEntrySearcherFunc = createEntrySearcherFunc ?? throw new ArgumentNullException(nameof(createEntrySearcherFunc));
        }
    }
}
