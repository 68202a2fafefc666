/*
 * Hands controllers an IPC client for a registered child process, taking the child name from the
 * session cache when only a session id is given. The client connects over loopback TCP to the
 * child's recorded port and must pass a Hello handshake within five seconds that returns the
 * expected name. A timeout kills and restarts the child, and a not-connected socket error restarts
 * it; both then sleep and recurse. The retryCount field caps these recursions at five and is
 * shared by every call on the same controller instance.
 */
using System;
using System.Net;
using System.Threading;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using JKang.IpcServiceFramework;
using Dalvino.Valvidex.Local.Core;
using Dalvino.Valvidex.Local.Core.Models;
using Dalvino.Valvidex.Local.Root.Helpers;

namespace Dalvino.Valvidex.Local.Root.Controllers
{
    public class BaseController : Controller
    {
        protected static NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Upper bound on restart-and-retry recursions, counted in retryCount across both failure
        /// branches.
        /// </summary>
        private const int MaxRetryCount = 5;
        /// <summary>
        /// Compared with the inner exception message to tell a child that is not listening apart
        /// from other faults.
        /// </summary>
        private const string ChildOfflineExceptionMessage = "The operation is not allowed on non-connected sockets.";

        private int retryCount = 0;

        public IpcServiceClient<IChildrenActionContract> GetClient(string childName, string sessionId, IMemoryCache memoryCache)
        {
            // An explicit child name takes priority, and the session lookup happens only when the
            // name is empty and a session id exists.
            if (string.IsNullOrEmpty(childName) && !string.IsNullOrEmpty(sessionId))
            {
                childName = RequiredChildNameFromSessionId(sessionId, memoryCache);
            }

            var client = GetClientWithAvailabilityCheck(childName, true);

            // A null client comes back only after the socket-error branch has used up its retries.
            if (client == null)
            {
                throw new Exception("Failed to initialize IpcService client");
            }

            _logger.Trace("Got client for: {0}", childName);
            return client;
        }

        private string RequiredChildNameFromSessionId(string sessionId, IMemoryCache memoryCache)
        {
            if (memoryCache.TryGetValue(sessionId, out string childName))
            {
                return childName;
            }
            else
            {
                // Session ids that are not in the cache, including those whose entries have
                // expired, surface as SessionException.
                throw new SessionException();
            }
        }

        public IpcServiceClient<IChildrenActionContract> GetClientWithAvailabilityCheck(string childName, bool runChild = false)
        {
            var child = OnlineChilds.GetChild(childName);

            if (child == null)
            {
                throw new Exception("Pipe is offline");
            }

            try
            {
                var client = new IpcServiceClientBuilder<IChildrenActionContract>()
                    .UseTcp(IPAddress.Loopback, child.Port).Build();

                string handshakeName = null;
                var cancellationTokenSource = new CancellationTokenSource();
                var handshake = client.InvokeAsync(x => x.Hello(), cancellationTokenSource.Token);

                // Wait rethrows a faulted handshake as AggregateException, which is caught below,
                // and the TimeoutException thrown in the else branch is caught by this same try.
                if (handshake.Wait(TimeSpan.FromMilliseconds(5000)))
                {
                    handshakeName = handshake.Result;
                }
                else
                {
                    cancellationTokenSource.Cancel();
                    throw new TimeoutException("Child handshake timeout");
                }

                // A mismatch means some other process answers on that port, and this exception is
                // caught by neither handler, so it propagates.
                if (handshakeName != childName)
                {
                    throw new Exception("Incorrect child name");
                }

                return client;
            }
            catch (TimeoutException e)
            {
                // runChild is passed on, so a timed-out child can be killed and restarted on each
                // retry until retryCount reaches 5.
                if (runChild && retryCount < MaxRetryCount)
                {
                    ProcessExtensions.TryKillByPid(child.Pid);
                    StartChild(childName, child);
                    Thread.Sleep(TimeSpan.FromSeconds(2.0));

                    retryCount++;
                    return GetClientWithAvailabilityCheck(childName, runChild);
                }
                else
                {
                    throw e;
                }
            }
            catch (AggregateException e)
            {
                if (e != null && e.InnerException != null && e.InnerException.Message == ChildOfflineExceptionMessage)
                {
                    if (runChild)
                    {
                        StartChild(childName, child);
                    }

                    if (retryCount >= MaxRetryCount) {
                        return null;
                    }

                    retryCount++;
                    Thread.Sleep(TimeSpan.FromSeconds(3.0));
                    // Retries pass runChild as false, so later failures in this chain do not start
                    // the child again, and once five retries are counted the method returns null.
                    return GetClientWithAvailabilityCheck(childName, false);
                }
                throw;
            }
        }

        private void StartChild(string childName, ChildInstance child)
        {
            if (!String.IsNullOrEmpty(childName) 
                && child != null 
                && !string.IsNullOrEmpty(child.Path))
            {
                try
                {
                    _logger.Trace("Trying to start child: " + childName + ", " + child.Path);
                    ProcessExtensions.StartProcessAsCurrentUser(child.Path);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Starting child exception");
                }
            }
        }
    }
}
