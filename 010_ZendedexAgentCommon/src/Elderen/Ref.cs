namespace Elderen
{
    /// <summary>
    /// A box around a value, so "found, value null" can be told apart from "not found" (a null Ref).
    /// </summary>
    public sealed class Ref<T>
    {
        public Ref(T value)
        {
            Value = value;
        }

        public T Value { get; set; }
    }
}
