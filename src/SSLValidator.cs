using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using log4net;
using Utilities.Interfaces;

namespace Utilities.MacOS
{
	/// <summary>
	/// Certificate policy for requests that go through ServicePointManager. The platform problem
	/// code is turned into SslPolicyErrors and the decision is left to the shared validator.
	/// </summary>
	public class SSLValidator : Utilities.SSLValidator, ISSLValidator, ICertificatePolicy
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(SSLValidator));
		
		/// <summary>
		/// Inits the SSL validator.
		/// </summary>
		public void init() {
			// define a custom ssl validation policy
			// Accept only DorneVio valid certs (see DorneVioClient.Branding).
			ServicePointManager.CertificatePolicy = this;
		}

		/// <summary>
		/// Checks the validation result.
		/// </summary>
		/// <returns><c>true</c>, if validation result was checked, <c>false</c> otherwise.</returns>
		/// <param name="pSrvPoint">P srv point.</param>
		/// <param name="pCertificate">P certificate.</param>
		/// <param name="pRequest">P request.</param>
		/// <param name="pCertificateProblem">P certificate problem.</param>
		public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem) {
			// This replaces any certificate policy that was set earlier for the whole process.
			return Utilities.SSLValidator.ValidateCertificate(request, certificate, CertificateProblemToPolicyErrorsConverter(certificateProblem));
		}

		/// <summary>
		/// Converts each SSL certificate problem type to its corresponding SslPolicyErrors flag
		/// </summary>
		/// <param name="pCertificateProblem">certificate problem</param>
		/// <returns>The corresponding SslPolicyErrors flag or SslPolicyErrors.RemoteCertificateNotAvailable if unknown</returns>
		private SslPolicyErrors CertificateProblemToPolicyErrorsConverter(int pCertificateProblem) {
			// 0 means the certificate raised no problem.
			if (0 == pCertificateProblem)
				return SslPolicyErrors.None;
			log.Error (string.Format ("Certificate Problem code 0x{0:X8},", pCertificateProblem));
			// The cast through uint keeps negative int codes from sign-extending, so they match
			// the positive long enum values. For example, -2146762486 becomes 0x800B010A
			// (chaining).
			switch ((CertificateProblem)(uint)pCertificateProblem)
			{
				case CertificateProblem.CertCHAINING:
				case CertificateProblem.CertISSUERCHAINING:
					return SslPolicyErrors.RemoteCertificateChainErrors;
				
				case CertificateProblem.CertCN_NO_MATCH:
					return SslPolicyErrors.RemoteCertificateNameMismatch;

				// Every code not listed above, expired or revoked included, is reported as
				// RemoteCertificateNotAvailable.
				default:
					return SslPolicyErrors.RemoteCertificateNotAvailable;

			}
		}

		/// <summary>
		/// Http://msdn.microsoft.com/library/ms913277.aspx
		/// </summary>
		private enum CertificateProblem : long
		{
			CertEXPIRED						 = 0x800B0101,
			CertVALIDITYPERIODNESTING		= 0x800B0102,
			CertROLE						 = 0x800B0103,
			CertPATHLENCONST				= 0x800B0104,
			CertCRITICAL					 = 0x800B0105,
			CertPURPOSE						= 0x800B0106,
			CertISSUERCHAINING			   = 0x800B0107,
			CertMALFORMED					= 0x800B0108,
			CertUNTRUSTEDROOT				= 0x800B0109,
			CertCHAINING					 = 0x800B010A,
			CertREVOKED						= 0x800B010C,
			CertUNTRUSTEDTESTROOT			= 0x800B010D,
			CertREVOCATION_FAILURE		   = 0x800B010E,
			CertCN_NO_MATCH				  = 0x800B010F,
			CertWRONG_USAGE				  = 0x800B0110,
			CertUNTRUSTEDCA				  = 0x800B0112
		}
	}
}
