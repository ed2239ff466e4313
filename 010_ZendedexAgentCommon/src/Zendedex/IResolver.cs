using System;
using System.Collections.Generic;

namespace Zendedex
{
    /// <summary>Resolves services from the container, for classes that look up other exports lazily.</summary>
    public interface IResolver
    {
        T Resolve<T>();

        /// <summary>Every registration of <typeparamref name="T"/>, the unnamed one and the named ones.</summary>
        IEnumerable<T> ResolveAll<T>();

        /// <summary>As <see cref="ResolveAll{T}"/> for a type known at run time; an IEnumerable of that type.</summary>
        object ResolveAll2(Type type);
    }
}
