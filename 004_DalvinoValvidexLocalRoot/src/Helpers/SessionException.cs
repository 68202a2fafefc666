using System;

namespace Dalvino.Valvidex.Local.Root.Helpers
{
    /// <summary>
    /// The session id was never posted to Session/Start, or its session expired.
    /// </summary>
    public class SessionException : Exception
    {
        public SessionException() : base("Session is not started: start it through the URL handler first")
        {
        }
    }
}
