/*
 * Main reads a single command word from the first argument and passes every later argument to the
 * host builder. The three run words build the same HTTPS web host and differ only in the lifetime
 * that keeps it running: console, systemd or Windows service. The install and uninstall words call
 * sc.exe, stop goes through ServiceController, and a missing or unknown word prints the usage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalvino.Valvidex.Local.Root.Helpers;

namespace Dalvino.Valvidex.Local.Root
{
    public class Program
    {
        private const string ServiceName = "DalvinoValvidexLocalRoot";

        /// <summary>
        /// Main and ShowUsage both read this table, so a new word needs an entry here and a case in
        /// Main's switch.
        /// </summary>
        private static readonly Dictionary<string, (HostAction Action, string Help)> Actions = new()
        {
            ["--console"] = (HostAction.RunConsole, "run the service in this console until Ctrl+C"),
            ["--daemon"] = (HostAction.RunLinuxDaemon, "run as a systemd service"),
            ["--service"] = (HostAction.RunWinService, "run as the Windows service (the service control manager starts it so)"),
            ["--install"] = (HostAction.InstallWinService, "install the Windows service, started automatically"),
            ["--uninstall"] = (HostAction.UninstallWinService, "delete the Windows service"),
            ["--stop"] = (HostAction.WinServiceStop, "stop the Windows service"),
        };

        public static void Main(string[] args)
        {
            // The lookup is case-sensitive and exact, so "--Console" prints the usage. For
            // example, ["--console", "a=b"] gives RunConsole with hostArgs ["a=b"].
            var action = args.Length > 0 && Actions.TryGetValue(args[0], out var known) ? known.Action : HostAction.ShowUsage;
            // CreateDefaultBuilder reads these arguments as configuration, so the Kestrel
            // certificate path and password can also be given here as key=value pairs.
            var hostArgs = args.Skip(1).ToArray();

            switch (action)
            {
                case HostAction.RunConsole:
                    CreateHostBuilder(hostArgs).Build().Run();
                    break;
                case HostAction.RunLinuxDaemon:
                    CreateHostBuilder(hostArgs).UseSystemd().Build().Run();
                    break;
                case HostAction.RunWinService:
                    CreateHostBuilder(hostArgs).RunAsWindowsServiceAsync().GetAwaiter().GetResult();
                    break;
                case HostAction.InstallWinService:
                    // The installed command line ends in --service, so the service control manager
                    // starts this program with the RunWinService action.
                    RunSc("create", ServiceName, "binPath=", $"\"{Utility.GetExecutingAssemblyLocation()}\" --service", "start=", "auto");
                    break;
                case HostAction.UninstallWinService:
                    RunSc("delete", ServiceName);
                    break;
                case HostAction.WinServiceStop:
                    // Stop only asks the service to stop and does not wait for it. It throws if
                    // the service is missing or cannot be stopped.
                    new ServiceController(ServiceName).Stop();
                    break;
                default:
                    ShowUsage();
                    break;
            }
        }

        /// <summary>
        /// The web host: HTTPS on the address that the Child and the Session program call, its certificate
        /// from configuration (Kestrel:Certificates:Default:Path and Password).
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            // UseCors with no name applies no default policy here. "LocalSignCorsPolicy" therefore
            // takes effect only on the controllers or actions that name it, and UseCors must stay
            // between UseRouting and UseEndpoints for that to work.
            return Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(web => web
                    .UseUrls("https://127.0.0.1:38888")
                    .ConfigureServices(services => services
                        .AddMemoryCache()
                        .AddCors(options => options.AddPolicy("LocalSignCorsPolicy",
                            policy => policy.AllowAnyOrigin().AllowAnyHeader().AllowAnyMethod()))
                        .AddControllers())
                    .Configure(app => app
                        .UseRouting()
                        .UseCors()
                        .UseEndpoints(endpoints => endpoints.MapControllers())));
        }

        private static void RunSc(params string[] arguments)
        {
            // sc.exe's output is not redirected, so it appears in this console.
            Process.Start("sc.exe", arguments).WaitForExit();
        }

        private static void ShowUsage()
        {
            Console.WriteLine("Usage: Dalvino.Valvidex.Local.Root <word>");
            foreach (var action in Actions)
            {
                // The -12 pads the word to 12 columns, so "--console" (9 characters) is followed
                // by 3 spaces before its help text.
                Console.WriteLine($"  {action.Key,-12} {action.Value.Help}");
            }
        }
    }
}
