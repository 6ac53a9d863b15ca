using System.Xml.Serialization;

namespace Api.Services.Frameworks.Contracts.Responses
{
    /// <summary>
    /// Encapsulates an HTTP response returned from an API call.
    /// </summary>
    [XmlRoot("evrania-update")]
    public class UpdateResponse
    {
        /// <summary>
        /// Gets an array of update data.
        /// </summary>
        [XmlArray("updates")]
        [XmlArrayItem("update")]
        public UpdateResponseData[] Updates { get; set; }
    }
}
