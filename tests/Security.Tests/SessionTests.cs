using System.Diagnostics;
using System.Text.Json;
using Dalvino.Valvidex.Local.Root;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Security.Tests
{
    public class SessionTests
    {
        /// <summary>
        /// Root on its fixed HTTPS address needs the trusted certificate that .ci/run makes.
        /// </summary>
        [Fact]
        public async Task SessionProgram_StartsTheSessionOfItsArgumentInRoot()
        {
            using var root = Program.CreateHostBuilder(new string[0]).Build();
            await root.StartAsync();
            try
            {
                using var client = new HttpClient { BaseAddress = new Uri("https://127.0.0.1:38888") };
                var session = JsonDocument.Parse(await client.GetStringAsync("/Session/NewSessionId")).RootElement;

                var start = new ProcessStartInfo("dotnet") { WorkingDirectory = AppContext.BaseDirectory };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Dalvino.Valvidex.Local.Session.dll"));
                start.ArgumentList.Add("prirefen:" + session.GetProperty("sessionIdBase64").GetString());
                using var sessionProgram = Process.Start(start);
                Assert.True(sessionProgram.WaitForExit(60000));

                var id = session.GetProperty("sessionId").GetString();
                Assert.Equal("true", await client.GetStringAsync($"/Session/IsStarted?sessionId={id}"));
            }
            finally
            {
                await root.StopAsync();
            }
        }
    }
}
