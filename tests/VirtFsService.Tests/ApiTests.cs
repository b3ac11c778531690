/*
 * Exercises two API routes through the shared ApiHost. It compares api/version with the
 * VirtFsService assembly version. It also writes a CAP on disk, reads its metadata through
 * api/capmetadata, replaces the metadata with PUT and reads it back, and checks that a missing
 * file answers 500.
 */
using System;
using System.Collections.Generic;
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
            // A Windows path, as POST /api/capfiles takes it.
            var capFile = $@"C:\caps\Meta{Guid.NewGuid():N}2024-05-05UTC-1\app.cap";
            CapActivationTests.WriteCap(capFile, new CapMetadata { Id = "app-1" }, new List<RegistryEntry>());
            // The Windows path is URL-encoded so its backslashes and colon reach the service
            // unchanged inside the query string.
            var query = "api/capmetadata?path=" + WebUtility.UrlEncode(capFile);
            Assert.Equal("app-1", _api.Json<CapMetadata>(HttpMethod.Get, query).Id);

            var update = new CapMetadata { Id = "app-2", Name = "App",
                DependentCaps = { new DependentCapDescriptor { Id = "base-1", Name = "Base", Priority = 1 } } };
            _api.Text(HttpMethod.Put, "api/capmetadata", new CapMetadataUpdateModel { CapFilePath = capFile, Metadata = update });

            var read = _api.Json<CapMetadata>(HttpMethod.Get, query);
            Assert.Equal("app-2", read.Id);
            Assert.Equal("base-1", Assert.Single(read.DependentCaps).Id);

            // Appending ".none" names a file that does not exist; the API answers this with 500,
            // not 404.
            var missing = _api.Send(HttpMethod.Get, "api/capmetadata?path=" + WebUtility.UrlEncode(capFile + ".none"));
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        }
    }
}
