/*
 * A marker request contract with no members; the type alone identifies the request.
 */
namespace Api.Messages.Requests
{
    public interface LogoutRequest
    {
    }
}
