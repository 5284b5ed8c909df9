namespace PrivoRio.Signatures
{
    /// <summary>
    /// Results of CertificateHandle's checks: 0 means valid.
    /// </summary>
    public enum CertificateStatus
    {
        Valid = 0,
        InvalidInput = 1,
        NotFound = 2,
        Expired = 3,
        NotYetValid = 4,
        IssuerNotFound = 5,
        NotSignedByIssuer = 6,
        Revoked = 7,
        OcspUnknown = 8,
        OcspError = 9,
        CrlError = 10
    }
}
