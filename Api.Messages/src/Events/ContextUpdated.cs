/*
 * Event contract carrying a ContextInfo under the property name Customer.
 */
namespace Api.Messages.Events
{
    public interface ContextUpdated
    {
        ContextInfo Customer { get; set; }
    }
}
