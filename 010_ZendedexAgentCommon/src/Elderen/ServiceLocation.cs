using System.Collections.Generic;
using Unity;

namespace Elderen
{
    /// <summary>
    /// The process-wide service locator: one Unity container that AgentEnvironment fills with the
    /// installed exports.
    /// </summary>
    public static class ServiceLocation
    {
        public static IUnityContainer DefaultUnityContainer { get; } = new UnityContainer();

        public static T Resolve<T>() => DefaultUnityContainer.Resolve<T>();

        /// <summary>Every registration of <typeparamref name="T"/>, the unnamed one and the named ones.</summary>
        public static IEnumerable<T> ResolveAll<T>() => DefaultUnityContainer.Resolve<IEnumerable<T>>();
    }
}
