/*
 * Tests Root in two groups. RootTests hosts Root in memory through WebApplicationFactory and
 * checks the version, the session start and the refused Child handshakes. RootAndChildTests share
 * the RootAndChild fixture, which runs the real HTTPS Root and a running Child, and check the
 * browser handshake, the guard against re-registration, the restart of a killed Child and the
 * signing error answers. Both groups read the OnlineChilds registry directly.
 */
using System.Diagnostics;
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
            // NewSessionId answers with the id and its base64 form, and the next line checks that
            // the base64 decodes as UTF-8 back to the id.
            var session = JsonDocument.Parse(await _client.GetStringAsync("/Session/NewSessionId")).RootElement;
            var id = session.GetProperty("sessionId").GetString();
            Assert.Equal(id, Encoding.UTF8.GetString(Convert.FromBase64String(session.GetProperty("sessionIdBase64").GetString())));

            var form = new MultipartFormDataContent { { new StringContent(id), "sessionId" }, { new StringContent("someone"), "childName" } };
            (await _client.PostAsync("/Session/Start", form)).EnsureSuccessStatusCode();

            // Only the posted id reads as started, and a fresh GUID reads as not started.
            Assert.Equal("true", await _client.GetStringAsync($"/Session/IsStarted?sessionId={id}"));
            Assert.Equal("false", await _client.GetStringAsync($"/Session/IsStarted?sessionId={Guid.NewGuid()}"));
        }

        [Fact]
        public async Task HandshakeChild_RegistersOnlyTheChildProgramUnderRootsPrirefenFolder()
        {
            // This is a sibling folder whose name only extends Prirefen, tried both as a relative
            // path and as a full path, together with a /tmp path, and each must be refused on its
            // path.
            var beside = Path.Combine(AppContext.BaseDirectory, "../../../Prirefen2/Dalvino.Valvidex.Local.Child");
            foreach (var path in new[] { "/tmp/Dalvino.Valvidex.Local.Child.exe", beside, Path.GetFullPath(beside) })
            {
                var outside = await Register(path);
                Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
                Assert.Equal("Path is invalid", await outside.Content.ReadAsStringAsync());
            }

            // A process that does not run the Child program at that path (here: the tests) is refused too.
            var stranger = await Register(RootAndChild.ChildPath);
            // ChildPath passes the path check, but the pid is the test process, so the refusal
            // comes from the process check.
            Assert.Equal(HttpStatusCode.BadRequest, stranger.StatusCode);
            Assert.Equal("Process is invalid", await stranger.Content.ReadAsStringAsync());
            // Neither refusal may leave an entry under the name "outsider".
            Assert.Null(OnlineChilds.GetChild("outsider"));
        }

        private Task<HttpResponseMessage> Register(string path)
        {
            // The path is escaped because it holds slashes. Port 1 and the tests' own pid are used
            // because this request is meant to be refused.
            return _client.GetAsync($"/Handshake/Child?name=outsider&port=1&pid={Environment.ProcessId}&path={Uri.EscapeDataString(path)}");
        }
    }

    /// <summary>
    /// The shared collection gives these tests one Root and Child, and xUnit runs them one after
    /// another with SessionTests.
    /// </summary>
    [Collection("Root and Child")]
    public class RootAndChildTests
    {
        private readonly HttpClient _client;

        public RootAndChildTests(RootAndChild root)
        {
            _client = root.Client;
        }

        [Fact]
        public async Task HandshakeBrowser_AnswersTheChildThatRegisteredItself_StartedAgainOnceGone()
        {
            var user = Environment.UserName;
            // A former pid of 0 accepts whichever Child is registered now.
            var child = await RootAndChild.Registered(0);
            Assert.Equal(RootAndChild.ChildPath, child.Path);
            Assert.Equal(user, await _client.GetStringAsync("/Handshake/Browser"));
            // Root reaches the Child by its registered name, and the Child answers prefixed with
            // "Child: ".
            Assert.Equal("Child: " + user, await _client.GetStringAsync($"/Test/Hello?childName={user}"));

            // The Child's process with a port that it does not listen on is refused, and the Child stays.
            var moved = await _client.GetAsync(
                $"/Handshake/Child?name={user}&port={Helpers.FreePort()}&pid={child.Pid}&path={Uri.EscapeDataString(child.Path)}");
            // FreePort returns a port that nothing is listening on, so the request is refused and
            // the registered port stays as it was.
            Assert.Equal("Process is invalid", await moved.Content.ReadAsStringAsync());
            Assert.Equal(child.Port, OnlineChilds.GetChild(user).Port);

            // A Child that is gone is started again from its path and registers anew.
            using (var process = Process.GetProcessById(child.Pid))
            {
                process.Kill();
                // The test waits for the exit so that the next handshake surely finds the Child
                // gone.
                process.WaitForExit();
            }
            Assert.Equal(user, await _client.GetStringAsync("/Handshake/Browser"));
            // Registered waits for a pid other than the killed one, which proves that a new Child
            // process registered.
            Assert.NotEqual(child.Pid, (await RootAndChild.Registered(child.Pid)).Pid);
        }

        [Fact]
        public async Task Signing_AnswersGeneralException_WhenTheSessionOrTheCertificateIsUnknown()
        {
            var selected = await _client.GetFromJsonAsync<GetCertificateModel>(
                $"/Signing/SelectCertificate?sessionId={Guid.NewGuid()}&store=My&purpose=Signing&message=m");
            // An unknown session id is answered in the body as general_exception carrying the
            // SessionException message, not as an HTTP error.
            Assert.Equal("general_exception", selected.ErrorCode);
            Assert.Equal(new SessionException().Message, selected.Exception);

            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
            }
            var user = (await RootAndChild.Registered(0)).Name;
            // This certificate is never added to a store, so the Child cannot find it for signing.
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
    }
}
