using System;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Utilities.MacOS.Tests
{
	public class BasicTests
	{
		[Fact]
		public void DomainMembershipIsAlwaysFalse()
		{
			Assert.False(new CurrentEnvironment().isPartOfActiveDirectoryDomain);
		}

		[Fact]
		public void ExpandsRelativePathToFullPath()
		{
			Assert.Equal(System.IO.Path.Combine(Environment.CurrentDirectory, "a/b"), new Path().expandShortPathName("a/x/../b"));
		}

		[Fact]
		public void RebootIsRefused()
		{
			Assert.Throws<NotSupportedException>(() => new Reboot().DoReboot());
		}

		[Fact]
		public void CertificatePolicyAcceptsOnlyCertificatesWithoutProblems()
		{
			var tValidator = new SSLValidator();
			tValidator.init();
			Assert.Same(tValidator, ServicePointManager.CertificatePolicy);
			var tCertificate = new X509Certificate();
			Assert.True(tValidator.CheckValidationResult(null, tCertificate, null, 0));
			Assert.False(tValidator.CheckValidationResult(null, tCertificate, null, -2146762486)); // chaining
			Assert.False(tValidator.CheckValidationResult(null, null, null, 0));
		}

		[Fact]
		public void ResourceAndMountFolders()
		{
			using (var tHome = new TempHome()) {
				var tFileSystem = new FileSystem();
				string tResources = System.IO.Path.Combine(Environment.GetEnvironmentVariable("UTILITIES_MACOS_BUNDLE"), "Contents", "Resources");
				Assert.Equal(tResources, tFileSystem.GetResourceFolder());
				Assert.True(File.Exists(tFileSystem.GetFilePathFromResources("ReadonlyHelper")));
				Assert.Equal(tHome.Path + "/DorneVio/", tFileSystem.GetMountDir());
				Assert.Equal(tHome.Path + "/DorneVio/Mountpoint3", tFileSystem.GetMountDir("Mountpoint3"));
			}
		}
	}
}
