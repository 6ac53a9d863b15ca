namespace Api.Messages.Events
{
    /// <summary>
    /// Message wrapper for AddressInfo; the address list inside may be null.
    /// </summary>
    public interface AddressUpdated
    {
        /// <summary>
        /// List of potential addresses the agent can speak to for policy
        /// requests on an endpoint
        /// </summary> 
        AddressInfo Address { get; set; }
    }
}
