/*
 * Keeps the diagnostics other endpoints send in the shared DiagnosticsData store and answers
 * requests from it. SaveTrace and SaveProfile write per-endpoint dictionaries that keep only the
 * newest entry per name, and DiagnosticsRequest reads them back sorted. Log export zips the logs
 * folder into the export folder. Upload reuses that export and sends the zip path to the Api, then
 * forwards the Api's UploadFileResponse to the requester saved in the request. Failures in export
 * or upload come back as an Exception in a reply instead of being thrown.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Api.Messages.Requests;
using Api.Messages.Responses;
using Diagnostics.Messages.Entities;
using Diagnostics.Messages.Requests;
using Diagnostics.Messages.Responses;
using Diagnostics.Services.Entities;
using Infrastructure.Messages.Actions;
using Infrastructure.Services.Frameworks;
using Infrastructure.Services.Handlers;
using Infrastructure.Services.Interfaces;
using NServiceBus;

namespace Diagnostics.Services.Handlers
{
    public class DiagnosticsMessageHandler : MessageHandlerBase,
        IHandleMessages<SaveTrace>,
        IHandleMessages<SaveProfile>,
        IHandleMessages<DiagnosticsRequest>,
        IHandleMessages<ExportLogRequest>,
        IHandleMessages<UploadLogRequest>,
        IHandleMessages<UploadFileResponse>
    {
        public DiagnosticsMessageHandler(IDefineEnvironment environment, DiagnosticsData data) : base(environment)
        {
            Data = data;
        }

        private DiagnosticsData Data { get; }

        public Task Handle(SaveTrace message, IMessageHandlerContext context)
        {
            Environment.Log.Debug($"Handle.SaveTrace - {message.Endpoint}: {message.Name} ({message.State})");

            // GetOrAdd creates an endpoint's map on first use, and assigning by name replaces any
            // earlier trace of that name. The value reads as the state, then SentTime in the
            // sortable "u" form, then the exception message if there is one.
            Data.Traces.GetOrAdd(message.Endpoint, e => new ConcurrentDictionary<string, ProfileInfo>())[message.Name] = new ProfileInfo
            {
                Name = message.Name,
                Value = $"{message.State} {message.SentTime:u}" + (message.Exception != null ? $" {message.Exception.Message}" : string.Empty)
            };
            return Task.CompletedTask;
        }

        public Task Handle(SaveProfile message, IMessageHandlerContext context)
        {
            Environment.Log.Debug($"Handle.SaveProfile - {message.Endpoint}: {message.Profiles?.Count} profiles");

            // Profiles are merged: names in this message replace their old values and names absent
            // from it keep theirs. A null list still registers the endpoint with an empty map.
            var profiles = Data.Profiles.GetOrAdd(message.Endpoint, e => new ConcurrentDictionary<string, ProfileInfo>());
            foreach (var profile in message.Profiles ?? Enumerable.Empty<ProfileInfo>())
                profiles[profile.Name] = profile;
            return Task.CompletedTask;
        }

        /// <summary>Each endpoint's profiles, then its latest traces.</summary>
        public async Task Handle(DiagnosticsRequest message, IMessageHandlerContext context)
        {
            // The union lists an endpoint with only traces or only profiles exactly once, and
            // sorting gives the reply a stable order.
            var endpoints = Data.Profiles.Keys.Union(Data.Traces.Keys).OrderBy(e => e).ToList();
            Environment.Log.Debug($"Handle.DiagnosticsRequest - DiagnosticsResponse sent with {endpoints.Count} endpoints.");

            await context.Reply<DiagnosticsResponse>(r => r.Diagnostics = endpoints.Select(endpoint => new DiagnosticsInfo
            {
                Endpoint = endpoint,
                Profiles = Values(Data.Profiles, endpoint).Concat(Values(Data.Traces, endpoint)).ToList()
            }).ToList());
        }

        public async Task Handle(ExportLogRequest message, IMessageHandlerContext context)
        {
            // Both start null and only one is set, so the reply always goes out carrying either a
            // path or an exception, and the failure is not rethrown.
            string path = null;
            Exception exception = null;
            try
            {
                path = ExportLogs();
            }
            catch (Exception ex)
            {
                Environment.Log.Error($"Handle.ExportLogRequest - {ex.Message}", ex);
                exception = ex;
            }

            await context.Reply<ExportLogResponse>(r =>
            {
                r.Path = path;
                r.Exception = exception;
            });
        }

        /// <summary>The exported logs go to the Api for upload; its answer comes back to the frontend that asked.</summary>
        public async Task Handle(UploadLogRequest message, IMessageHandlerContext context)
        {
            try
            {
                var path = ExportLogs();
                // Requester keeps the address of whoever asked, because the UploadFileResponse
                // will arrive from the Api rather than from that caller.
                await context.Send<UploadFileRequest>("Evrania.Api", r =>
                {
                    r.Path = path;
                    r.Requester = context.ReplyToAddress;
                });
            }
            catch (Exception ex)
            {
                Environment.Log.Error($"Handle.UploadLogRequest - {ex.Message}", ex);
                // An export or send failure is answered here at once with the exception.
                await context.Reply<UploadLogResponse>(r => r.Exception = ex);
            }
        }

        public async Task Handle(UploadFileResponse message, IMessageHandlerContext context)
        {
            Environment.Log.Debug($"Handle.UploadFileResponse - {message.Path} uploaded for {message.Requester}: {message.Exception == null}");

            // Sent to the stored Requester rather than replied, since a reply would go back to the
            // Api.
            await context.Send<UploadLogResponse>(message.Requester, r => r.Exception = message.Exception);
        }

        /// <summary>Packs the log files into one zip file in the export folder and gives its path.</summary>
        private static string ExportLogs()
        {
            Directory.CreateDirectory(Constants.LogsExportDirectory);
            // The name has millisecond precision. Create mode makes a new file and throws if a
            // file of that name already exists.
            var path = Path.Combine(Constants.LogsExportDirectory, $"Logs-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.zip");

            using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Only files directly in the logs folder are packed; subfolders are left out.
                foreach (var log in Directory.GetFiles(Constants.LogsDirectory))
                {
                    // The containers keep writing their logs, so they are read while shared.
                    using (var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var target = archive.CreateEntry(Path.GetFileName(log)).Open())
                        source.CopyTo(target);
                }
            }

            return path;
        }

        private static ProfileInfo[] Values(ConcurrentDictionary<string, ConcurrentDictionary<string, ProfileInfo>> store, string endpoint)
        {
            // An unknown endpoint yields an empty array; a known one's entries are sorted by name
            // so the reply lists them in a fixed order.
            return store.TryGetValue(endpoint, out var values) ? values.Values.OrderBy(v => v.Name).ToArray() : new ProfileInfo[0];
        }
    }
}
