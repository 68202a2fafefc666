/*
 * Exposes HTTP endpoints under the Signing route that forward certificate selection and signing
 * requests to a child process over IPC, through the client GetClient returns for a child name or
 * session id. The injected memory cache is handed to GetClient and, during a retry, read to map a
 * session id to a child name. Failures come back as result objects with ErrorCode
 * "general_exception" and the exception message rather than as HTTP errors. Only SelectCertificate
 * retries; Sign and BulkSign make one call each.
 */
using JKang.IpcServiceFramework;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Dalvino.Valvidex.Local.Core;
using Dalvino.Valvidex.Local.Core.Models;
using Dalvino.Valvidex.Local.Root.Helpers;
using System;
using System.Threading;

namespace Dalvino.Valvidex.Local.Root.Controllers
{
    [Microsoft.AspNetCore.Cors.EnableCors("LocalSignCorsPolicy")]
    [Route("Signing")]
    public class SigningController : BaseController
    {
        /// <summary>
        /// Shared with GetClient; SelectCertificate also reads it by session id to find the child
        /// name when none is given.
        /// </summary>
        private readonly IMemoryCache memoryCache;

        public SigningController(IMemoryCache memoryCache)
        {
            this.memoryCache = memoryCache;
        }

        [HttpGet("GetVersion")]
        public string GetVersion()
        {
            // Answers from the root's own constant, without contacting any child.
            return Consts.AppVersion;
        }

        [HttpGet("SelectCertificate")]
        public GetCertificateModel SelectCertificate(string childName, string sessionId, string store, CertificatePurpose purpose, string message, bool withLog = false)
        {
            GetCertificateModel result = null;
            _logger.Trace("Started Signing/SelectCertificate: childName: {0}, sessionId: {1}, store: {2}, purpose: {3}", childName, sessionId, store, purpose);
            _logger.Trace("Signing/SelectCertificate. Current clients: {0}", OnlineChilds.AsString());

            // Allows at most two attempts. An IPC failure costs one attempt; any other exception, or a
            // second IPC failure, returns an error result at once.
            int repeat = 2;

            while (repeat > 0)
            {
                try
                {
                    // Blocks on the task's awaiter, so a fault reaches the catches unwrapped.
                    result = GetClient(childName, sessionId, memoryCache).InvokeAsync(x => x.SelectCertificateFrom(store, purpose, message, withLog)).GetAwaiter().GetResult();
                    repeat = 0;
                }
                catch (IpcServerException ex) when (repeat > 1)
                {
                    repeat--;
                    _logger.Error(ex, "Error Signing/SelectCertificate. Current clients: {0}", OnlineChilds.AsString());
                    // Kills the child's process, found by name or else by the name cached under
                    // sessionId; the null-conditional skips the kill when no child matches.
                    OnlineChilds.GetChild(childName ?? memoryCache.Get<string>(sessionId))?.Pid.TryKillByPid();
                    Thread.Sleep(TimeSpan.FromSeconds(2));
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error Signing/SelectCertificate");
                    return new GetCertificateModel { ErrorCode = "general_exception", Exception = ex.Message };
                }
            }

            _logger.Trace("Success Signing/SelectCertificate");
            return result;
        }


        [HttpPost("Sign")]
        public SignResult Sign([FromBody] SignModel model)
        {
            try
            {
                // Passes the request's Origin host to the child along with the model. Blocking on
                // Result wraps a fault in AggregateException, so the returned Exception text is
                // the wrapper's message.
                var result = GetClient(model.childName, model.sessionId, memoryCache).InvokeAsync(x => x.Sign(model, RequestOriginHostName(HttpContext))).Result;
                _logger.Trace("Success Signing/Sign");
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error Signing/Sign");
                return new SignResult { ErrorCode = "general_exception", Exception = ex.Message };
            }
        }

        [HttpPost("BulkSign")]
        public BulkSignResult BulkSign([FromBody] BulkSignModel model)
        {
            try
            {
                // Same single-call pattern as Sign, with no retry on IPC failure.
                var result = GetClient(model.childName, model.sessionId, memoryCache).InvokeAsync(x => x.BulkSign(model, RequestOriginHostName(HttpContext))).Result;
                _logger.Trace("Success Signing/BulkSign");
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Error Signing/BulkSign");
                return new BulkSignResult { ErrorCode = "general_exception", Exception = ex.Message };
            }
        }



        public static string RequestOriginHostName(HttpContext httpContext)
        {
            // A missing header or a relative or malformed Origin fails TryCreate and gives null;
            // otherwise only the host is kept, without scheme or port.
            if (Uri.TryCreate(httpContext.Request.Headers["Origin"], UriKind.Absolute, out Uri origin))
            {
                return origin.Host;
            }
            return null;
        }
    }
}
