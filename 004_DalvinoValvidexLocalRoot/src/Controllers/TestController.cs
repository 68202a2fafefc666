/*
 * Offers a test endpoint that calls Hello on the named child over IPC and returns its reply
 * prefixed with "Child: ".
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Dalvino.Valvidex.Local.Core;

namespace Dalvino.Valvidex.Local.Root.Controllers
{
    [Route("Test")]
    public class TestController : BaseController
    {
        [HttpGet("Hello")]
        public IActionResult Hello(string childName)
        {
            var result = GetClient(childName, "", null).InvokeAsync(x => x.Hello()).Result;
            return Ok("Child: " + result);
        }

    }
}
