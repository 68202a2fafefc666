using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Avalonia;
using Avalonia.Headless;
using Dalvino.Valvidex.Local.Core;
using Dalvino.Valvidex.Local.Core.Avalonia;
using JKang.IpcServiceFramework;
using Microsoft.Extensions.DependencyInjection;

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
}
