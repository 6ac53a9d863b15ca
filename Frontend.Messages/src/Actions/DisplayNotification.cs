/*
 * A message contract carrying only the content of a notification to display.
 */
namespace Frontend.Messages.Actions
{
    public interface DisplayNotification
    {
        string Content { get; set; }
    }
}
