namespace Dalvino.Valvidex.Local.Core.Models
{
    /// <summary>
    /// Data (dtbsArray) and ready hashes (hashArray), all base64, to sign with one certificate.
    /// </summary>
    public class BulkSignModel
    {
        public string childName { get; set; }
        public string sessionId { get; set; }
        public string certificate { get; set; }
        public string algorithm { get; set; }
        public string pinEncrypted { get; set; }
        public string[] dtbsArray { get; set; }
        public string[] hashArray { get; set; }
    }
}
