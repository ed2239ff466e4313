/*
 * Supplies a series of streams, one per GetNextStream call.
 */
using System.IO;

namespace Zendedex.Agent.FileInventory.DirectoryHashing
{
    internal interface IConcatenationStreamProvider
    {
        Stream GetNextStream();
    }
}
