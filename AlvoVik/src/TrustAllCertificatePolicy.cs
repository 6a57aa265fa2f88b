/*
 * Supplies the certificate policy that Action.Initialize installs for all web requests made by the
 * process.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace AlvoVik {
    public class TrustAllCertificatePolicy : ICertificatePolicy {
        public TrustAllCertificatePolicy() {
        }

        // Accepts only certificates that passed validation
        public bool CheckValidationResult(ServicePoint sp, 
            X509Certificate cert, WebRequest req, int problem) {
            return problem == 0;
        }
    }
}
