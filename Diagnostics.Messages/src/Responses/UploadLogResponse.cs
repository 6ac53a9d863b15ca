/*
 * Upload outcome; a null Exception means the upload worked.
 */
using System;

namespace Diagnostics.Messages.Responses
{
    public interface UploadLogResponse
    {
        Exception Exception { get; set; }
    }
}
