namespace Evrania.Windows.Security.Sspi
{
    // __inout TargetDataRep wrt client & server.
    internal enum Endianness : int // native int
    {
        // target is native
        Native = 0x00000010,

        // target is network
        // network byte order is big-endian
        Network = 0x00000000,
    }
}
