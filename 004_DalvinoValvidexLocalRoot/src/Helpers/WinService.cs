using System;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;

namespace Dalvino.Valvidex.Local.Root.Helpers
{
    /// <summary>
    /// Ties the host's lifetime to the Windows service: the host starts when the service control manager
    /// starts the service, and each one's stop stops the other.
    /// </summary>
    public class WinService : ServiceBase, IHostLifetime
    {
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly TaskCompletionSource<object> _started = new TaskCompletionSource<object>();

        public WinService(IHostApplicationLifetime applicationLifetime)
        {
            _applicationLifetime = applicationLifetime;
        }

        public Task WaitForStartAsync(CancellationToken cancellationToken)
        {
            cancellationToken.Register(() => _started.TrySetCanceled());
            _applicationLifetime.ApplicationStopping.Register(Stop);
            // ServiceBase.Run blocks until the service stops, so it gets a thread of its own.
            new Thread(RunService).Start();
            return _started.Task;
        }

        private void RunService()
        {
            try
            {
                Run(this);
                _started.TrySetException(new InvalidOperationException("The service stopped before it started"));
            }
            catch (Exception e)
            {
                _started.TrySetException(e);
            }
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Stop();
            return Task.CompletedTask;
        }

        protected override void OnStart(string[] args)
        {
            _started.TrySetResult(null);
            base.OnStart(args);
        }

        protected override void OnStop()
        {
            _applicationLifetime.StopApplication();
            base.OnStop();
        }
    }
}
