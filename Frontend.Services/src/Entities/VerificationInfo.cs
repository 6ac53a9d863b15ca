namespace Frontend.Services.Entities
{
    /// <summary>
    /// The verification step a login response asks for.
    /// </summary>
    public class VerificationInfo
    {
        public string Binding { get; set; }

        public VerificationMethods Method { get; set; }

        public string Recipient { get; set; }

        public bool ValidCode { get; set; }
    }
}
