/*
 * Hands out fresh session ids and maps a session id to a child name in the shared memory cache,
 * which BaseController.GetClient reads when a request names no child.
 */
using System;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Dalvino.Valvidex.Local.Core.Models;

namespace Dalvino.Valvidex.Local.Root.Controllers
{
    [ApiController]
    [Route("Session")]
    public class SessionController : BaseController
    {
        private readonly IMemoryCache memoryCache;

        public SessionController(IMemoryCache memoryCache)
        {
            this.memoryCache = memoryCache;
        }

        [EnableCors("LocalSignCorsPolicy")]
        [HttpGet("NewSessionId")]
        public NewSessionIdResponse NewSessionIdBase64()
        {
            return new NewSessionIdResponse(Guid.NewGuid());
        }

        [EnableCors("LocalSignCorsPolicy")]
        [HttpPost("Start")]
        public IActionResult Start([FromForm]StartSessionRequest args)
        {
            // With sliding expiration the entry lives as long as it is read at least every ten
            // minutes, and IsStarted lookups also keep it alive. Setting an existing id overwrites
            // its child name.
            memoryCache.Set(args.sessionId, args.childName,  
                new MemoryCacheEntryOptions()
                {
                    SlidingExpiration = TimeSpan.FromMinutes(10) 
                });
            _logger.Trace($"Created session {args}");
            return Ok();
        }

        [EnableCors("LocalSignCorsPolicy")]
        [HttpGet("IsStarted")]
        public bool IsStarted(string sessionId)
        {
            return memoryCache.TryGetValue(sessionId, out _);
        }

    }
}
