/*
 * A message contract carrying a user and content for a device-enrollment toast.
 */
namespace Frontend.Messages.Actions
{
    public interface DisplayDeviceEnrollmentToast
    {
        string User { get; set; }
        string Content { get; set; }
    }
}
