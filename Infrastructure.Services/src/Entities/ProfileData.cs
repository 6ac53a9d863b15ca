namespace Infrastructure.Services.Entities
{
    /// <summary>
    /// One named profile value kept by the diagnostics provider.
    /// </summary>
    public class ProfileData
    {
        public string Name { get; set; }

        public object Value { get; set; }
    }
}
