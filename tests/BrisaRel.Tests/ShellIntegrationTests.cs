/*
 * Installs the shell verbs and checks the status. It then points the extract verb's command at
 * another path to get InstalledElsewhere, and uninstalls. Both registry keys this touches are
 * backed up and restored after the test.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace BrisaRel.Tests
{
    [Collection("Registry")]
    public class ShellIntegrationTests : IDisposable
    {
        private readonly RegistryBackup _verbs = new RegistryBackup(@"Software\Classes\*\shell");
        private readonly RegistryBackup _old = new RegistryBackup(@"Software\Classes\SystemFileAssociations");

        public void Dispose()
        {
            _verbs.Dispose();
            _old.Dispose();
        }

        [Fact]
        public void InstallRepairAndUninstall()
        {
            ShellIntegration.Install(false);
            Assert.Equal(ShellStatus.Installed, ShellIntegration.GetStatus());

            // Rewriting this command to another executable path is enough for GetStatus to report
            // InstalledElsewhere.
            using (RegistryKey command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\Selnoren3Extract\command", true))
                command.SetValue("", "\"C:\\Old\\BrisaRel.exe\" /extract \"%1\"");
            Assert.Equal(ShellStatus.InstalledElsewhere, ShellIntegration.GetStatus());

            ShellIntegration.Uninstall(false);
            Assert.Equal(ShellStatus.NotInstalled, ShellIntegration.GetStatus());
        }
    }
}
