namespace Api.Messages.Requests
{
    /// <summary>
    /// Request contract holding a file path and a Requester string.
    /// </summary>
    public interface UploadFileRequest
    {
        string Path { get; set; }
        string Requester { get; set; }
    }
}
