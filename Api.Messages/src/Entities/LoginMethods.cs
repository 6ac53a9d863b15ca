/*
 * Login methods, with None set to -1 so BasicCloud is zero.
 */
namespace Api.Messages.Entities
{
    public enum LoginMethods
    {
        None = -1,
        BasicCloud,
        BasicAd,
        Integrated,
        SingleSignOn
    }
}
