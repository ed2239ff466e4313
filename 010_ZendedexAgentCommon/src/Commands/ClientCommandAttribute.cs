/*
 * Marks a command class with a verb name and a noun name. Only a class can carry it, and at most
 * once.
 */
using System;

namespace Zendedex.Agent.Common.Commands
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple=false)]
    public sealed class ClientCommandAttribute : Attribute
    {
        public string VerbName { get; private set; }

        public string NounName { get; private set; }


        /// <summary>
        /// Both names are stored exactly as passed, with no check for null or empty.
        /// </summary>
        public ClientCommandAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }
    }
}
