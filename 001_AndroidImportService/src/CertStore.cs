using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace AndroidImportService
{
#if ORIGINAL_DUPLICATE
    // Repeat of CertStore: the copy in At.cs is built (CAt's own code and its callers use it).
    /// <summary>
    /// Certificate store choices; certInit is -1, apart from the store values that run from 1 to 8.
    /// </summary>
    public enum CertStore
    {
        certInit = -1, certMy = 1, certRoot = 2, certCertificateAuthority = 3, certTrustedPeople = 4,
        certTrustedPublisher = 5, certAddressBook = 6, certAuthRoot = 7, certDisallowed = 8,
    }
#endif
}
