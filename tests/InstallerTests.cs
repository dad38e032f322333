/*
 * Checks that the installer refuses an empty TARGETVDIR argument by throwing InstallException.
 */
using System.Collections;
using System.Configuration.Install;
using Xunit;

namespace BRABEVIO.Tests
{
	public class InstallerTests
	{
		[Fact]
		public void InstallRefusesAnEmptyVirtualDirectory()
		{
			OpenApplication.Installer installer = new OpenApplication.Installer();
			installer.Context = new InstallContext(null, new[] { "/TARGETVDIR=" });
			Assert.Throws<InstallException>(() => installer.Install(new Hashtable()));
		}
	}
}
