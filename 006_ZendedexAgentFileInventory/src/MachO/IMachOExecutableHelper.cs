/*
 * Contract for reading a Mach-O file's header, embedded signature bytes and embedded property
 * list, and for checking its signature and that it is a regular file.
 */
using Zendedex.Agent.Common.PropertyLists;

namespace Zendedex.Agent.FileInventory.MachO
{
    public interface IMachOExecutableHelper
    {
        MachHeader GetHeaderForExecutable(string fullFilePath);
        byte[] GetEmbeddedDigitalSignatureForExecutable(string fullFilePath);
        PropertyList GetEmbeddedPropertyListForExecutable(string fullFilePath, out bool isExecutable);
        bool VerifyExecutableSignature(string fullFilePath);
        bool VerifyFileIsRegularFile(string fullFilePath);
    }
}
