/*
 * Implements IResolver over the static ServiceLocation.
 */
using System;
using System.Collections.Generic;
using Elderen;
using Zendedex.Agent.Common.Runtime;

namespace Zendedex
{
    /// <summary>The resolver over the service locator's container.</summary>
    [Export(typeof(IResolver))]
    public sealed class Resolver : IResolver
    {
        public T Resolve<T>() => ServiceLocation.Resolve<T>();

        public IEnumerable<T> ResolveAll<T>() => ServiceLocation.ResolveAll<T>();

        /// <summary>
        /// Builds IEnumerable of the given type at run time and resolves it from the default Unity
        /// container with a null name.
        /// </summary>
        public object ResolveAll2(Type type) => ServiceLocation.DefaultUnityContainer.Resolve(typeof(IEnumerable<>).MakeGenericType(type), null);
    }
}
