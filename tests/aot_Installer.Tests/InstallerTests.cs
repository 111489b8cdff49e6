using System;
using System.IO;
using Xunit;

namespace aot_Installer.Tests
{
    public class InstallerTests : IDisposable
    {
        readonly string appdata = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Directory.Delete(appdata, true);
        }

        [Fact]
        public void ExitAtWelcomeMenuEndsWithoutInstalling()
        {
            // up from next wraps to exit
            var (exitCode, output) = Installer.Run(appdata, null, ("aot Installation Wizard", "\x1b[A"), (">Exit<", "\r"));

            Assert.Equal(0, exitCode);
            Assert.Empty(Directory.EnumerateFileSystemEntries(appdata));
        }
    }
}
