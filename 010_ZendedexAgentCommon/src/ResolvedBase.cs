using Elderen;

namespace Zendedex.Agent.Common
{
    /// <summary>Base of the static facades: <see cref="Current"/> is the registered <typeparamref name="T"/>.</summary>
    public abstract class ResolvedBase<T>
    {
        public static T Current => ServiceLocation.Resolve<T>();
    }
}
