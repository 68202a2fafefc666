namespace Dalvino.Valvidex.Local.Core.Models
{
    /// <summary>
    /// Base64 signatures in the order of the request, or the error that stopped the signing.
    /// </summary>
    public class BulkSignResult
    {
        public string[] Result { get; set; }
        public string ErrorCode { get; set; }
        public string Exception { get; set; }
    }
}
