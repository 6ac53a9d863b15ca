using System.Xml.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates data returned within a UpdateResponseData.
    /// </summary>
    [XmlRoot("download")]
    public class UpdateResponseDownloadData
    {
        /// <summary>
        /// Gets the url data provided in the response.
        /// </summary>
        [XmlAttribute("url")]
        public string Url { get; set; }

        /// <summary>
        /// Returns an update's download information in string format.
        /// </summary>
        /// <returns>Information in string format.</returns>
        public override string ToString()
        {
            // Both a null and an empty url attribute show the same placeholder, so the caller
            // cannot tell them apart here.
            return string.IsNullOrEmpty(Url) ? "<none>" : Url;
        }
    }
}
