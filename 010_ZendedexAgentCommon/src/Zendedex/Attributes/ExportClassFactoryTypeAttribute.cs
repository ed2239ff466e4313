using System;

namespace Zendedex.Attributes
{
    public enum ExportClassFactoryType
    {
        /// <summary>One instance for every resolve.</summary>
        Singleton
    }

    /// <summary>
    /// How the container creates an exported class. AgentEnvironment registers every export as a
    /// single instance, which is what <see cref="ExportClassFactoryType.Singleton"/> asks for.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class ExportClassFactoryTypeAttribute : Attribute
    {
        public ExportClassFactoryTypeAttribute(ExportClassFactoryType factoryType)
        {
        }
    }
}
