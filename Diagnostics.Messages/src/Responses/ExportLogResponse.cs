/*
 * Export reply: the zip path, or the exception with Path null.
 */
using System;

namespace Diagnostics.Messages.Responses
{
    public interface ExportLogResponse
    {
        string Path { get; set; }
        Exception Exception { get; set; }
    }
}
