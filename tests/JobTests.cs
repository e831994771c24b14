/*
 * Each test gets its own empty machine folder from the field initializer, because xUnit builds a
 * new instance of the class for every test. The test runs the start command on that folder through
 * Harness.Run. It then checks three things: the exit code, the joined stdout and stderr text, and
 * what the run left behind. That covers files under the folder and every registry values.xml. A
 * test that runs several times, such as install then uninstall, shares one folder, so each later
 * run sees the state the earlier one left.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace LHDC_Drivers_Installer.Tests
{
    /// <summary>Each job run end to end through the start command on the Windows stand-ins.</summary>
    public class JobTests
    {
        private readonly string machine = Harness.NewFolder();

        private string At(params string[] parts)
        {
            // Puts the machine folder in front of the parts, so At("INF", "oem0.inf") gives
            // machine/INF/oem0.inf.
            return Path.Combine(new[] { machine }.Concat(parts).ToArray());
        }

        private string Registry()
        {
            // Joins the text of every values.xml under registry, so a Contains check finds a value
            // whatever key it sits under; Directory.GetFiles throws if the registry folder does
            // not exist.
            return string.Concat(Directory.GetFiles(At("registry"), "values.xml", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        [Fact]
        public void NoVerbAsksForOneAndFails()
        {
            // The second case shows that install placed after the flags is not taken as the verb.
            foreach (string args in new[] { "", "-msi -test install" })
            {
                RunResult run = Harness.Run(machine, args);
                // Harness turns the shell's 255 back into -1.
                Assert.Equal(-1, run.ExitCode);
                Assert.Contains("Please input", run.Output);
            }
        }

        [Fact]
        public void UnknownVerbAndRootWithoutPackageFail()
        {
            RunResult unknown = Harness.Run(machine, "repair");
            Assert.Equal(-1, unknown.ExitCode);
            Assert.Contains("Unsupported parameter", unknown.Output);

            // A fresh empty folder given as the root holds no driver package.
            RunResult noPackage = Harness.Run(machine, $"install \"{Harness.NewFolder()}\"");
            Assert.Equal(-1, noPackage.ExitCode);
            Assert.Contains("Cannot find driver package directory", noPackage.Output);
        }

        [Fact]
        public void InstallPublishesTheDriversOnceAndUninstallRemovesThem()
        {
            RunResult install = Harness.Run(machine, "install");
            Assert.Equal(0, install.ExitCode);
            // A first install publishes two INF files, numbered from oem0.
            Assert.True(File.Exists(At("INF", "oem0.inf")) && File.Exists(At("INF", "oem1.inf")));
            Assert.Contains(@"ROOT\LhdcWelveViaGpUsbApo\0000", File.ReadAllText(At("devices.txt")));
            Assert.True(File.Exists(At("System32", "drivers", "LhdcWelveViaGpUsbApo.dll")));
            string registry = Registry();
            Assert.Contains("AppVersion", registry);
            Assert.Contains("oem1.inf", registry);

            // The same folder a second time: the output reports skipping, and no oem2.inf appears,
            // so nothing is published twice.
            RunResult again = Harness.Run(machine, "install");
            Assert.Equal(0, again.ExitCode);
            Assert.Contains("skipping installation", again.Output);
            Assert.False(File.Exists(At("INF", "oem2.inf")));

            // The exit code follows LHDC_INST_EXIT here too, even without -msi.
            RunResult uninstall = Harness.Run(machine, "uninstall", instExit: "2");
            Assert.Equal(2, uninstall.ExitCode);
            Assert.Empty(Directory.GetFiles(At("INF")));
            Assert.DoesNotContain("LhdcWelveViaGpUsbApo", File.ReadAllText(At("devices.txt")));
            Assert.False(File.Exists(At("System32", "drivers", "LhdcWelveViaGpUsbApo.dll")));
            Assert.DoesNotContain("AppVersion", Registry());
        }

        [Fact]
        public void MsiInstallClosesTheControlPanelAndRunsTheBundledInstaller()
        {
            RunResult run = Harness.Run(machine, "install -msi");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("--shutdown", File.ReadAllText(At("Program Files", "LHDC", "LhdcControlPanel", "shutdown.log")));
            // InRange also fails if either line is missing, since IndexOf then gives -1; the
            // uninstall line must come first.
            int uninstallAt = run.Output.IndexOf("uninstall_all_drivers:");
            Assert.InRange(uninstallAt, 0, run.Output.IndexOf("install_driver:"));
            Assert.True(File.Exists(At("System32", "drivers", "LhdcWelveViaGpUsbApo.dll")));
        }

        [Fact]
        public void MsiInstallerExitCodesDecideTheResult()
        {
            // Installer exit code 1 brings the restart prompt; answering n gives 0 and schedules
            // nothing.
            RunResult restartDeclined = Harness.Run(machine, "install -msi", instExit: "1", input: "n\nn\n");
            Assert.Equal(0, restartDeclined.ExitCode);
            Assert.Contains("Restart now?", restartDeclined.Output);
            Assert.DoesNotContain("restart asked for", restartDeclined.Output);

            // Answering y reports a restart in 3 seconds and still gives 0.
            RunResult restartAccepted = Harness.Run(machine, "install -msi", instExit: "1", input: "y\n");
            Assert.Equal(0, restartAccepted.ExitCode);
            Assert.Contains("restart asked for in 3 seconds", restartAccepted.Output);

            // Any other installer code, here 3, comes back as the result.
            Assert.Equal(3, Harness.Run(machine, "install -msi", instExit: "3").ExitCode);
        }

        [Fact]
        public void MsiUninstallSucceeds()
        {
            RunResult run = Harness.Run(machine, "uninstall -msi");
            Assert.Equal(0, run.ExitCode);
            Assert.Contains("uninstall_all_drivers:", run.Output);
        }

        [Fact]
        public void NoLogWritesNoLogFileAndPrintsNothing()
        {
            RunResult run = Harness.Run(machine, "install -nolog");
            Assert.Equal(0, run.ExitCode);
            // Output holds stderr as well, so -nolog must print nothing to either stream.
            Assert.Equal("", run.Output.Trim());
            Assert.False(File.Exists(At("Program Files", "LHDC", "DriverInstaller.log")));
        }
    }
}
