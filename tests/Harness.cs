// Test helpers: runs the start command stubs/run in a stand-in machine folder of the test's own,
// and calls the program's private static rules by reflection on the exe that stubs/run lays out.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace LHDC_Drivers_Installer.Tests
{
    internal sealed class RunResult
    {
        public int ExitCode;
        public string Output;
    }

    internal static class Harness
    {
        public static readonly string Repo = FindRepo();
        private static Type program;

        private static string FindRepo()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "run")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "lhdc-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Runs 'stubs/run ARGS' in the given machine folder; the installer stand-in exits with
        /// instExit and input is typed at the restart prompt. -1 comes back as 255 from the shell.
        /// </summary>
        public static RunResult Run(string machine, string args, string instExit = "0", string input = "")
        {
            var psi = new ProcessStartInfo("bash", $"\"{Path.Combine(Repo, "stubs", "run")}\" {args}")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["LHDC_MACHINE"] = machine;
            psi.EnvironmentVariables["LHDC_INST_EXIT"] = instExit;
            using (var process = Process.Start(psi))
            {
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new RunResult { ExitCode = process.ExitCode == 255 ? -1 : process.ExitCode, Output = output + error.Result };
            }
        }

        /// <summary>
        /// The program's class, loaded from an install folder laid out by stubs/run (its dllmap
        /// config maps the Windows DLLs to the stand-in library beside it), with its own registry
        /// folder and with logging off so that no DriverInstaller.log is written.
        /// </summary>
        private static Type Program
        {
            get
            {
                if (program == null)
                {
                    string machine = NewFolder();
                    Run(machine, "");
                    Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(machine, "registry"));
                    var assembly = Assembly.LoadFrom(Path.Combine(machine, "Program Files", "LHDC", "LHDC_Drivers_Installer.exe"));
                    program = assembly.GetType("LHDC_Drivers_Installer.Program", true);
                    program.GetField("logEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                }
                return program;
            }
        }

        public static object Call(string name, params object[] args)
        {
            MethodInfo method = Program.GetMethods(BindingFlags.NonPublic | BindingFlags.Static).Single(m =>
                m.Name == name && m.GetParameters().Length == args.Length &&
                m.GetParameters().Zip(args, (p, a) => a == null || p.ParameterType.IsInstanceOfType(a)).All(fits => fits));
            try
            {
                return method.Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        public static object New(string nestedClass, params object[] args)
        {
            return Activator.CreateInstance(Program.GetNestedType(nestedClass, BindingFlags.NonPublic), args);
        }

        public static object Get(object instance, string property)
        {
            return instance.GetType().GetProperty(property).GetValue(instance);
        }
    }
}
