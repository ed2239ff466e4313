// Stand-in for System.DirectoryServices (see LdifDirectory.cs).
namespace System.DirectoryServices
{
    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }
}
