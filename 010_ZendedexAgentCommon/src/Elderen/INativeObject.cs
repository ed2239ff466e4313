namespace Elderen
{
    /// <summary>
    /// A wrapper that exposes the platform object it wraps.
    /// </summary>
    public interface INativeObject
    {
        object NativeObject { get; }
    }
}
