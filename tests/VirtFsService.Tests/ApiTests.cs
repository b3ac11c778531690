using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using VirtFsService.CapSupport;
using VirtFsService.Model;
using Xunit;

namespace VirtFsService.Tests
{
    public class ApiTests : IClassFixture<ApiHost>
    {
        private readonly ApiHost _api;

        public ApiTests(ApiHost api)
        {
            _api = api;
        }

        [Fact]
        public void VersionAnswersTheProductVersion()
        {
            var version = _api.Json<VersionInfoModel>(HttpMethod.Get, "api/version");
            Assert.Equal(typeof(VirtFsService).Assembly.GetName().Version.ToString(), version.Version);
        }

        [Fact]
        public void CapMetadataIsReadAndUpdated()
        {
            var capFile = Path.Combine(ApiHost.TempDir(), "app.cap");
            using (var stream = new AdvancedCapWriter().CreateFromEntries(new List<RegistryEntry>(), new List<MapEntry>(),
                new List<ServiceEntry>(), new List<PrinterEntry>(), new List<PrinterDriverEntry>()))
            {
                File.WriteAllBytes(capFile, stream.ToArray());
            }
            var query = "api/capmetadata?path=" + WebUtility.UrlEncode(capFile);
            var original = _api.Json<CapMetadata>(HttpMethod.Get, query);
            Assert.NotNull(original.Id);

            var update = new CapMetadata { Id = "app-2", Name = "App",
                DependentCaps = { new DependentCapDescriptor { Id = "base-1", Name = "Base", Priority = 1 } } };
            _api.Text(HttpMethod.Put, "api/capmetadata", new CapMetadataUpdateModel { CapFilePath = capFile, Metadata = update });

            var read = _api.Json<CapMetadata>(HttpMethod.Get, query);
            Assert.Equal("app-2", read.Id);
            Assert.Equal("base-1", Assert.Single(read.DependentCaps).Id);

            var missing = _api.Send(HttpMethod.Get, "api/capmetadata?path=" + WebUtility.UrlEncode(capFile + ".none"));
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        }
    }
}
