namespace Dalvino.Valvidex.Local.Core.Models
{
    /// <summary>
    /// One base64 signature, or the error that stopped the signing.
    /// </summary>
    public class SignResult
    {
        public string Result { get; set; }
        public string ErrorCode { get; set; }
        public string Exception { get; set; }
    }
}
