namespace Dalvino.Valvidex.Local.Core.Models
{
    /// <summary>
    /// One item to sign: data (dtbs) or a ready hash, base64.
    /// </summary>
    public class SignModel
    {
        public string childName { get; set; }
        public string sessionId { get; set; }
        public string certificate { get; set; }
        public string algorithm { get; set; }
        public string pinEncrypted { get; set; }
        public string dtbs { get; set; }
        public string hash { get; set; }

        /// <summary>
        /// The bulk request that holds this one item, so that its signature is the bulk result's first entry.
        /// </summary>
        public BulkSignModel ToBulk()
        {
            return new BulkSignModel
            {
                childName = childName,
                sessionId = sessionId,
                certificate = certificate,
                algorithm = algorithm,
                pinEncrypted = pinEncrypted,
                dtbsArray = dtbs == null ? new string[0] : new[] { dtbs },
                hashArray = hash == null ? new string[0] : new[] { hash }
            };
        }
    }
}
