/*
 * Exports the shared converter provider through MEF, marked with the Singleton class factory type.
 * It hands the base provider a lookup that calls the resolver's ResolveAll2 for a requested type
 * and casts the result to a sequence of objects.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Zendedex.Attributes;
using Zendedex.DirectoryServices.Converters;

namespace Zendedex.Agent.DirectoryServices.Export.Converters
{
    [Export(typeof(IDirectoryObjectPropertyConverterProvider))]
    [ExportClassFactoryType(ExportClassFactoryType.Singleton)]
    public sealed class DirectoryObjectPropertyConverterProvider : Zendedex.DirectoryServices.Converters.DirectoryObjectPropertyConverterProvider
    {
        public DirectoryObjectPropertyConverterProvider(IResolver resolver)
            : base(type => (IEnumerable<object>)resolver.ResolveAll2(type))
        {
        }
    }
}
