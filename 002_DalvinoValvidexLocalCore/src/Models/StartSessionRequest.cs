namespace Dalvino.Valvidex.Local.Core.Models
{
    /// <summary>
    /// The form fields that the Session program posts to bind a session to a user's Child.
    /// </summary>
    public record StartSessionRequest
    {
        public string sessionId { get; set; }
        public string childName { get; set; }
    }
}
