using System;
using System.Collections.ObjectModel;

namespace Elderen.Collections.ObjectModel
{
    /// <summary>
    /// A list of items that can also be looked up by their own string key
    /// (<see cref="IKeyedByString.Key"/>, compared case-insensitively). Two items with the same key
    /// cannot coexist; an item whose key is null is kept but cannot be looked up.
    /// Serialized by DataContract as a plain list.
    /// </summary>
    public class ObservableStringKeyedCollection<T> : KeyedCollection<string, T>
        where T : IKeyedByString
    {
        public ObservableStringKeyedCollection() : base(StringComparer.OrdinalIgnoreCase)
        {
        }

        protected override string GetKeyForItem(T item)
        {
            return item.Key;
        }
    }
}
