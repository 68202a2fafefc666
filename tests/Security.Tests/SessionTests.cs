/*
 * Checks that the Session program, started through dotnet with a "prirefen:" argument that carries
 * the base64 session id from Root, makes Root report that session as started. It uses the same
 * Root and Child fixture as RootAndChildTests.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace Security.Tests
{
    [Collection("Root and Child")]
    public class SessionTests
    {
        private readonly HttpClient _client;

        public SessionTests(RootAndChild root)
        {
            _client = root.Client;
        }

        [Fact]
        public async Task SessionProgram_StartsTheSessionOfItsArgumentInRoot()
        {
            var session = JsonDocument.Parse(await _client.GetStringAsync("/Session/NewSessionId")).RootElement;

            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Dalvino.Valvidex.Local.Session.dll"));
            // The argument joins the scheme prefix to the base64 form, not to the raw id, which is
            // used again only for the IsStarted check.
            start.ArgumentList.Add("prirefen:" + session.GetProperty("sessionIdBase64").GetString());
            using var sessionProgram = Process.Start(start);
            // WaitForExit returns false after 60 seconds, so a Session program that hangs fails
            // the test instead of stalling it.
            Assert.True(sessionProgram.WaitForExit(60000));

            var id = session.GetProperty("sessionId").GetString();
            Assert.Equal("true", await _client.GetStringAsync($"/Session/IsStarted?sessionId={id}"));
        }
    }
}
