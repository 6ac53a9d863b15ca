/*
 * Holds one network interface's IPv4 address, mask, primary gateway and physical address as
 * strings that are not validated.
 */
namespace Api.Services.Entities
{
    public class NicInfo
    {
        #region Public Properties...
        public string Ipv4Address { get; set; }

        public string Ipv4Mask { get; set; }

        public string PrimaryGateway { get; set; }

        public string PhysicalAddress { get; set; }
        #endregion
    }
}
