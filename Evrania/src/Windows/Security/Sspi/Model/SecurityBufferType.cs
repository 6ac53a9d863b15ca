/*
 * SSPI buffer kinds: empty, application data or token.
 */
namespace Evrania.Windows.Security.Sspi.Model
{
    public enum SecurityBufferType
    {
        Empty = 0,

        Data = 1,

        Token = 2,
    }
}
