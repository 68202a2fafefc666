using System;
using System.Text;

namespace Dalvino.Valvidex.Local.Core.Models
{
    /// <summary>
    /// A new session id, and the base64 of its UTF-8 text that the URL handler takes.
    /// </summary>
    public class NewSessionIdResponse
    {
        public string SessionId { get; }
        public string SessionIdBase64 { get; }

        public NewSessionIdResponse(Guid sessionId)
        {
            SessionId = sessionId.ToString();
            SessionIdBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(SessionId));
        }
    }
}
