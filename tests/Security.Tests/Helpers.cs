using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Headless;
using Dalvino.Valvidex.Local.Core;
using Dalvino.Valvidex.Local.Core.Avalonia;
using Dalvino.Valvidex.Local.Root;
using Dalvino.Valvidex.Local.Root.Helpers;
using JKang.IpcServiceFramework;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Security.Tests.Helpers))]

namespace Security.Tests
{
    public static class Helpers
    {
        /// <summary>
        /// The Child's application, without a screen.
        /// </summary>
        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        }

        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Serves the real contract on a loopback port, built as the Child's Program builds its host.
        /// </summary>
        public static int StartIpcChild()
        {
            var port = FreePort();
            var services = new ServiceCollection().AddIpc(builder => builder
                .AddNamedPipe(options => { options.ThreadCount = 2; })
                .AddService<IChildrenActionContract, ChildrenActionContract>());
            _ = new IpcServiceHostBuilder(services.BuildServiceProvider())
                .AddTcpEndpoint<IChildrenActionContract>(name: "endpoint", ipEndpoint: IPAddress.Loopback, port: port,
                    allowClientExecution: true)
                .Build()
                .RunAsync();
            return port;
        }

        /// <summary>
        /// A certificate (without its private key) of that subject, issued under that name or its own.
        /// </summary>
        public static X509Certificate2 Certificate(string subject, string issuer = null)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var serial = RandomNumberGenerator.GetBytes(8);
            serial[0] &= 0x7F;
            return request.Create(new X500DistinguishedName(issuer ?? subject),
                X509SignatureGenerator.CreateForRSA(key, RSASignaturePadding.Pkcs1),
                DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30), serial);
        }
    }

    /// <summary>
    /// Root on its fixed HTTPS address, which needs the trusted certificate that .ci/run makes, and the Child
    /// program from the tests' folder under "Prirefen", which needs an X display; the Child registers itself.
    /// </summary>
    public class RootAndChild : IAsyncLifetime
    {
        public static readonly string ChildPath = Path.Combine(AppContext.BaseDirectory, "Dalvino.Valvidex.Local.Child");
        private readonly IHost _root = Program.CreateHostBuilder(new string[0]).Build();

        public HttpClient Client { get; } = new HttpClient { BaseAddress = new Uri("https://127.0.0.1:38888") };

        public async Task InitializeAsync()
        {
            await _root.StartAsync();
            Process.Start(ChildPath).Dispose();
            await Registered(0);
        }

        /// <summary>
        /// The Child registered as the user, once a process other than that one has registered it.
        /// </summary>
        public static async Task<ChildInstance> Registered(int formerPid)
        {
            for (var i = 0; i < 300; i++)
            {
                var child = OnlineChilds.GetChild(Environment.UserName);
                if (child != null && child.Pid != formerPid)
                {
                    return child;
                }
                await Task.Delay(100);
            }
            throw new TimeoutException("The Child did not register");
        }

        public async Task DisposeAsync()
        {
            OnlineChilds.GetChild(Environment.UserName)?.Pid.TryKillByPid();
            await _root.StopAsync();
            _root.Dispose();
        }
    }

    [CollectionDefinition("Root and Child")]
    public class RootAndChildCollection : ICollectionFixture<RootAndChild>
    {
    }
}
