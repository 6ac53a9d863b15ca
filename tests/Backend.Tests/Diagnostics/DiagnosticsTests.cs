/*
 * These tests send diagnostics requests from the fixture's user frontend bus and wait for the
 * matching reply recorded on the frontend endpoint. They check that the Api container's profiles
 * come back with their values, that a log export yields a zip holding a non-empty Api log, and
 * that an upload adds a zip to the fixture's received uploads folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Backend.Tests.ApiServices;
using Backend.Tests.Infrastructure;
using Diagnostics.Messages.Requests;
using Diagnostics.Messages.Responses;
using NServiceBus;
using Xunit;

namespace Backend.Tests.DiagnosticsServices
{
    [Collection("Api")]
    public class DiagnosticsTests
    {
        private readonly ApiFixture fixture;

        public DiagnosticsTests(ApiFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// Ask counts the messages received, sends through the given delegate, and then polls the
        /// frontend's messages after that index for the first T that passes match; a null match
        /// accepts any T. The lambda assigns to found, so the polled value is what gets returned.
        /// </summary>
        private async Task<T> Ask<T>(Func<IMessageSession, Task> send, Func<T, bool> match = null) where T : class
        {
            var before = AnyMessageHandler.Received.Count;
            await send(fixture.UserFrontend.MessageBus);
            T found = null;
            Assert.True(Wait.Until(() => (found = AnyMessageHandler.Received.Skip(before).Where(r => r.Endpoint == ApiFixture.Frontend).Select(r => r.Message).OfType<T>().FirstOrDefault(m => match == null || match(m))) != null), $"no {typeof(T).Name} came back");
            return found;
        }

        [Fact]
        public async Task The_containers_traces_and_profiles_come_back_to_the_frontend()
        {
            DiagnosticsResponse response = null;
            Assert.True(Wait.Until(() =>
            {
                // The request is sent again on every retry, because the Api's profiles may not
                // have been reported yet. Each Ask also waits on its own, and Result blocks until
                // it finishes.
                response = Ask<DiagnosticsResponse>(s => s.Send<DiagnosticsRequest>("Evrania.Diagnostics", r => { })).Result;
                return response.Diagnostics.Any(d => d.Endpoint == "Evrania.Api" && d.Profiles.Any(p => p.Name == "Api.Profile.Context.Value"));
            }), "the Api's profiles did not come back");

            var api = response.Diagnostics.Single(d => d.Endpoint == "Evrania.Api");
            Assert.Equal("http://127.0.0.1:5189", api.Profiles.First(p => p.Name == "Api.Profile.Context.Value").Value);
            Assert.Contains(api.Profiles, p => p.Name.StartsWith("The Api container successfully") && p.Value.ToString().StartsWith("Positive"));
        }

        [Fact]
        public async Task A_log_export_packs_the_logs_into_one_file()
        {
            var response = await Ask<ExportLogResponse>(s => s.Send<ExportLogRequest>("Evrania.Diagnostics", r => { }));
            Assert.Null(response.Exception);
            // ZipFile.OpenRead opens the exported archive read-only, and the using block closes it
            // after the check.
            using (var archive = ZipFile.OpenRead(response.Path))
                Assert.Contains(archive.Entries, e => e.Name.StartsWith("Evrania.Api-") && e.Length > 0);
        }

        [Fact]
        public async Task A_log_upload_reaches_the_cloud_and_its_answer_comes_back()
        {
            var uploads = ApiFixture.Received("uploads");
            // Zips already present are counted so the assertion needs a new one; the count is 0
            // while the folder does not exist.
            var before = Directory.Exists(uploads) ? Directory.GetFiles(uploads, "Logs-*.zip").Length : 0;

            var response = await Ask<UploadLogResponse>(s => s.Send<UploadLogRequest>("Evrania.Diagnostics", r => { }));
            Assert.Null(response.Exception);
            Assert.True(Directory.GetFiles(uploads, "Logs-*.zip").Length > before);
        }
    }
}
