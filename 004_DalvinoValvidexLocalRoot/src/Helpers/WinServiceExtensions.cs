/*
 * Runs a generic host with WinService registered as its IHostLifetime, so that type rather than
 * the default console lifetime governs start and stop, because the host resolves the last
 * registered lifetime.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Dalvino.Valvidex.Local.Root.Helpers
{
    public static class WinServiceExtensions
    {
        internal static IHostBuilder UseServiceBaseLifetime(this IHostBuilder hostBuilder)
        {
            return hostBuilder.ConfigureServices((hostContext, services) =>
                services.AddSingleton<IHostLifetime, WinService>());
        }

        public static Task RunAsWindowsServiceAsync(this IHostBuilder hostBuilder,
            CancellationToken cancellationToken = default)
        {
            // The returned task completes when the host shuts down or the token is cancelled.
            return hostBuilder.UseServiceBaseLifetime().Build().RunAsync(cancellationToken);
        }
    }
}
