/*
 * Runs a local IPC server for `IChildrenActionContract` and announces it to a root process over
 * HTTPS on loopback. On macOS and Linux the server runs on a background task while
 * `AvaloniaCore.Init` takes the main thread; on other platforms it runs on the main thread. The
 * server listens on a random loopback TCP port, and if it fails, a new port is drawn and it
 * retries up to ten times, five seconds apart. While the host runs, the child's user name, port,
 * executable path and process id are sent to the root, with up to 100 retries.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using JKang.IpcServiceFramework;
using Microsoft.Extensions.DependencyInjection;
using Dalvino.Valvidex.Local.Core;
using Dalvino.Valvidex.Local.Core.Avalonia;
using NLog;
using Polly;

namespace Dalvino.Valvidex.Local.Child
{
    internal class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        private static void Main(string[] args)
        {
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    Task.Run(()=>
                    {
                        var port = _getPort();
                        // The retry callback reassigns the captured `port`, so each new attempt
                        // uses a freshly drawn port. An exception after the last retry faults this
                        // task and does not reach Main's catch block.
                        Policy.Handle<Exception>().WaitAndRetry(retryCount: 10,
                            retryNumber => TimeSpan.FromSeconds(5),
                            (exception, waitTimeSpan) =>
                            {
                                logger.Error(exception);
                                port = _getPort();
                            }).Execute(() =>
                        {
                            _runIpcServer(port);
                        });
                    });
                    AvaloniaCore.Init(args);
                    
                }
                else
                {
                    var port = _getPort();
                    Policy.Handle<Exception>().WaitAndRetry(retryCount: 10,
                        retryNumber => TimeSpan.FromSeconds(5),
                        (exception, waitTimeSpan) =>
                        {
                            logger.Error(exception);
                            port = _getPort();
                        }).Execute(() =>
                    {
                        _runIpcServer(port);
                    });
                }
            }
            catch (Exception e)
            {
                logger.Error(e);
            }
        }

        /// <summary>
        /// The service provider built from this collection supplies the contract implementation to
        /// the TCP endpoint added in `_runIpcServer`.
        /// </summary>
        private static IServiceCollection ConfigureServices(IServiceCollection services)
        {
            return services.AddIpc(builder =>
            {
                builder
                    .AddNamedPipe(options => { options.ThreadCount = 2; })
                    .AddService<IChildrenActionContract, ChildrenActionContract>();
            });
        }

        private static int _getPort()
        {
            var rnd = new Random();
            // The upper bound of `Next` is exclusive, so the port falls in 38890–39679, which
            // stays clear of the root's port 38888.
            return rnd.Next(38890, 39680);
        }

        private static void _runIpcServer(int port)
        {
            var childName = Environment.UserName;

            var host = new IpcServiceHostBuilder(ConfigureServices(new ServiceCollection()).BuildServiceProvider())
                .AddTcpEndpoint<IChildrenActionContract>(name: "endpoint", ipEndpoint: IPAddress.Loopback,
                    port: port, allowClientExecution: true)
                .Build();

            // Blocks until both the host and the registration task end. If `RunAsync` fails, for
            // example because the port is taken, `WaitAll` throws and the caller's policy retries
            // with a new port.
            Task.WaitAll(host.RunAsync(), Task.Run(() =>
            {
                Policy.Handle<Exception>().WaitAndRetry(retryCount: 100,
                    retryNumber => TimeSpan.FromSeconds(5),
                    (exception, waitTimeSpan) => { logger.Error(exception); }).Execute(() =>
                {
                    _registerToRoot(childName, port);
                });
            }));
        }

        private static void _registerToRoot(string name, int port)
        {
            using HttpClientHandler handler = new HttpClientHandler {UseProxy = false};

            using var client = new HttpClient(handler);
            // The relative `"?..."` request URI replaces only the query, so requests still go to
            // `/Handshake/Child`.
            client.BaseAddress = new Uri("https://127.0.0.1:38888/Handshake/Child");

            var path = AppDomain.CurrentDomain.BaseDirectory;
            var fileName = AppDomain.CurrentDomain.FriendlyName;
            // BaseDirectory ends with a separator, so the name is appended directly; only Windows
            // programs end in ".exe".
            var filePathName = string.Format(RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "{0}{1}.exe" : "{0}{1}", path, fileName);
            var pid = System.Diagnostics.Process.GetCurrentProcess().Id;


            // `GetAsync` does not throw on an error status code, so only transport failures make
            // the caller's policy retry.
            using var response =
                client.GetAsync($"?name={Uri.EscapeDataString(name ?? string.Empty)}&port={port}&path={Uri.EscapeDataString(filePathName)}&pid={pid}")
                    .Result;
        }
    }
}
