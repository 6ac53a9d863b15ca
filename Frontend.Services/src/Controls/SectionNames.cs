namespace Frontend.Services.Controls
{
    /// <summary>
    /// The two sections of a NavigationControl.
    /// </summary>
    public enum SectionNames
    {
        Primary,
        Desktop
    }
}
