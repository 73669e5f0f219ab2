using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Utilities
{
	/// <summary>
	/// The certificate decision shared by the platform validators.
	/// </summary>
	public class SSLValidator
	{
		/// <summary>
		/// Accepts only a certificate without policy errors.
		/// </summary>
		public static bool ValidateCertificate(WebRequest pRequest, X509Certificate pCertificate, SslPolicyErrors pSslPolicyErrors)
		{
			return pCertificate != null && pSslPolicyErrors == SslPolicyErrors.None;
		}
	}
}
