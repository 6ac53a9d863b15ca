using System;

namespace Api.Messages.Responses
{
    /// <summary>
    /// Response contract carrying a path and Requester string with an Exception.
    /// </summary>
    public interface UploadFileResponse
    {
        string Path { get; set; }
        string Requester { get; set; }
        Exception Exception { get; set; }
    }
}
