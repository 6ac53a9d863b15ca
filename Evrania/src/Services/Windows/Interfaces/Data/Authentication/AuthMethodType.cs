/*
 * Numbers authentication method kinds; None is -1, BasicCloud is 0.
 */
namespace Evrania.Services.Windows.Interfaces.Data.Authentication
{
    public enum AuthMethodType
    {
        None = -1,
        BasicCloud = 0,
        BasicAd = 1,
        Integrated = 2,
        SingleSignOn = 3
    };
}
