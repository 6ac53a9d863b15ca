namespace Deployment.Messages.Events
{
    public interface UserEnrollmentUpdated
    {
        string User { get; set; }
        /// <summary>
        /// Null for a browser that was not tried, false when it failed.
        /// </summary>
        bool? ChromeEnrolled { get; set; }
        bool? EdgeEnrolled { get; set; }
        bool? FirefoxEnrolled { get; set; }
    }
}
