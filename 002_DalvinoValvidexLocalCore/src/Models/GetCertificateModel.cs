using System;

namespace Dalvino.Valvidex.Local.Core.Models
{
    /// <summary>
    /// The chosen certificate (base64 of its raw data) and its names, or the error that stopped the choice.
    /// </summary>
    public class GetCertificateModel
    {
        public string Certificate { get; set; }
        public string Name { get; set; }
        public string Issuer { get; set; }
        public DateTimeOffset ValidTo { get; set; }
        public string ErrorCode { get; set; }
        public string Exception { get; set; }
    }
}
