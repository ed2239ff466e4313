namespace Elderen.Collections.ObjectModel
{
    /// <summary>
    /// An item that carries its own key in an <see cref="ObservableStringKeyedCollection{T}"/>.
    /// </summary>
    public interface IKeyedByString
    {
        string Key { get; }
    }
}
