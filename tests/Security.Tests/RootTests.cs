using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Dalvino.Valvidex.Local.Core.Models;
using Dalvino.Valvidex.Local.Root;
using Dalvino.Valvidex.Local.Root.Helpers;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Security.Tests
{
    public class RootTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private static readonly string ChildPath = Path.Combine(AppContext.BaseDirectory, "Dalvino.Valvidex.Local.Child.exe");
        private readonly HttpClient _client;

        public RootTests(WebApplicationFactory<Program> factory)
        {
            _client = factory.CreateClient();
        }

        [Fact]
        public async Task GetVersion_AnswersTheAppVersion()
        {
            Assert.Equal("3.3.9", await _client.GetStringAsync("/Signing/GetVersion"));
        }

        [Fact]
        public async Task Session_IsStartedByTheFormPostOnly()
        {
            var session = JsonDocument.Parse(await _client.GetStringAsync("/Session/NewSessionId")).RootElement;
            var id = session.GetProperty("sessionId").GetString();
            Assert.Equal(id, Encoding.UTF8.GetString(Convert.FromBase64String(session.GetProperty("sessionIdBase64").GetString())));

            var form = new MultipartFormDataContent { { new StringContent(id), "sessionId" }, { new StringContent("someone"), "childName" } };
            (await _client.PostAsync("/Session/Start", form)).EnsureSuccessStatusCode();

            Assert.Equal("true", await _client.GetStringAsync($"/Session/IsStarted?sessionId={id}"));
            Assert.Equal("false", await _client.GetStringAsync($"/Session/IsStarted?sessionId={Guid.NewGuid()}"));
        }

        [Fact]
        public async Task HandshakeChild_RegistersOnlyAChildUnderRootsPrirefenFolder()
        {
            var outside = await _client.GetAsync("/Handshake/Child?name=outsider&port=1&pid=1&path=/tmp/Dalvino.Valvidex.Local.Child.exe");
            Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
            Assert.Equal("Path is invalid", await outside.Content.ReadAsStringAsync());
            Assert.Null(OnlineChilds.GetChild("outsider"));

            (await Register("insider", 1)).EnsureSuccessStatusCode();
            Assert.Equal(1, OnlineChilds.GetChild("insider").Port);
            OnlineChilds.RemoveChildTokenIfExists("insider");
        }

        [Fact]
        public async Task HandshakeBrowser_AnswersAChildThatAnswersOverIpc()
        {
            var user = Environment.UserName;
            OnlineChilds.RemoveChildTokenIfExists(user);

            // A Child that does not answer is dropped after Root's retries; with none left the call fails.
            (await Register("gone", Helpers.FreePort())).EnsureSuccessStatusCode();
            var failure = await Assert.ThrowsAnyAsync<Exception>(() => _client.GetAsync("/Handshake/Browser"));
            Assert.Equal("No more childs left", failure.Message);
            Assert.Null(OnlineChilds.GetChild("gone"));

            (await Register(user, Helpers.StartIpcChild())).EnsureSuccessStatusCode();
            Assert.Equal(user, await _client.GetStringAsync("/Handshake/Browser"));
            Assert.Equal("Child: " + user, await _client.GetStringAsync($"/Test/Hello?childName={user}"));
        }

        [Fact]
        public async Task Signing_AnswersGeneralException_WhenTheSessionOrTheCertificateIsUnknown()
        {
            var selected = await _client.GetFromJsonAsync<GetCertificateModel>(
                $"/Signing/SelectCertificate?sessionId={Guid.NewGuid()}&store=My&purpose=Signing&message=m");
            Assert.Equal("general_exception", selected.ErrorCode);
            Assert.Equal(new SessionException().Message, selected.Exception);

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
            }
            var user = Environment.UserName;
            (await Register(user, Helpers.StartIpcChild())).EnsureSuccessStatusCode();
            using var stranger = Helpers.Certificate("CN=Security Test Stranger");
            var signing = await _client.PostAsJsonAsync("/Signing/Sign", new SignModel
            {
                childName = user,
                certificate = Convert.ToBase64String(stranger.RawData),
                algorithm = "SHA256",
                dtbs = Convert.ToBase64String(Encoding.UTF8.GetBytes("data"))
            });
            var signed = await signing.Content.ReadFromJsonAsync<SignResult>();
            Assert.Equal("general_exception", signed.ErrorCode);
            Assert.Contains("Neranda pasirašymui skirto sertifikato", signed.Exception);
        }

        private Task<HttpResponseMessage> Register(string name, int port)
        {
            return _client.GetAsync($"/Handshake/Child?name={name}&port={port}&pid=0&path={Uri.EscapeDataString(ChildPath)}");
        }
    }
}
