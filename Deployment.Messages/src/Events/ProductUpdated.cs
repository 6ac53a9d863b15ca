using System;

namespace Deployment.Messages.Events
{
    public interface ProductUpdated
    {
        /// <summary>
        /// The version text and the time the product was updated.
        /// </summary>
        string Version { get; set; }
        DateTime Updated { get; set; }
    }
}
