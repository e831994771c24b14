/*
 * Calls the program's private static methods in this process through Harness. The areas covered
 * are config parsing, applying .reg text to the registry, finding the driver package folder,
 * reading the board name from a raw SMBIOS table, and the pre-install board check. The tests share
 * process-wide environment variables: WINAPI_SMBIOS is set here, and MONO_REGISTRY_PATH is set by
 * Harness. A test that needs a particular board sets it itself before calling.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace LHDC_Drivers_Installer.Tests
{
    /// <summary>The rules the jobs rest on, called in-process on the built exe.</summary>
    public class RuleTests
    {
        private static object ReadConfig(string text)
        {
            // ReadInstallConfig takes a stream, so the text goes in as UTF-8 bytes; Harness.Call
            // matches the MemoryStream to the parameter by instance type.
            return Harness.Call("ReadInstallConfig", new MemoryStream(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public void ReadInstallConfigSkipsCommentsSplitsAtFirstEqualsAndKeepsTheLastLine()
        {
            // Lines starting with # or ; are skipped, as are blank lines and lines with no equals
            // sign. Keys match whatever their case or spacing, so " TYPE = Product " sets Type to
            // Product. "A, B,,C" drops the empty entry. "a=b" splits only at the first equals
            // sign. When test_guid appears twice, the later line wins.
            object config = ReadConfig("# type = Demo\n; project = x\n\nno equals sign\n TYPE = Product \n" +
                                       "product_list = A, B,,C \nproject = a=b\ntest_guid = first\nTest_Guid = last\n");

            Assert.Equal("Product", Harness.Get(config, "Type"));
            Assert.Equal(new List<string> { "A", "B", "C" }, Harness.Get(config, "ProductList"));
            Assert.Equal("a=b", Harness.Get(config, "Project"));
            Assert.Equal("last", Harness.Get(config, "TestGuid"));
        }

        [Fact]
        public void ApplyRegContentWritesEachTypeAndDeletesValuesAndKeys()
        {
            // Lines are joined with CRLF. Bin goes on across a trailing backslash, Gone is set and
            // then removed with =-, and [-...] removes Doomed together with its Child key.
            Harness.Call("ApplyRegContent", string.Join("\r\n",
                "Windows Registry Editor Version 5.00",
                @"[HKEY_LOCAL_MACHINE\SOFTWARE\LhdcRuleTest\Values]",
                "@=\"default\"",
                "\"Str\"=\"C:\\\\Temp \\\"q\\\"\"",
                "\"Dw\"=dword:ffffffff",
                "\"Qw\"=hex(b):01,00,00,00,00,00,00,00",
                "\"Exp\"=hex(2):25,00,41,00,25,00,00,00",
                "\"Multi\"=hex(7):61,00,00,00,62,00,00,00,00,00",
                "\"Bin\"=hex:01,02,\\",
                "  03,04",
                "\"Gone\"=\"x\"",
                "\"Gone\"=-",
                @"[HKEY_LOCAL_MACHINE\SOFTWARE\LhdcRuleTest\Doomed\Child]",
                "\"A\"=\"1\"",
                @"[-HKEY_LOCAL_MACHINE\SOFTWARE\LhdcRuleTest\Doomed]"));

            using (var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var values = machine.OpenSubKey(@"SOFTWARE\LhdcRuleTest\Values"))
            {
                Assert.Equal("default", values.GetValue(""));
                Assert.Equal("C:\\Temp \"q\"", values.GetValue("Str"));
                // dword:ffffffff reads back as the int -1.
                Assert.Equal(-1, values.GetValue("Dw"));
                Assert.Equal(1L, values.GetValue("Qw"));
                // DoNotExpandEnvironmentNames keeps %A% as stored instead of expanding it.
                Assert.Equal("%A%", values.GetValue("Exp", null, RegistryValueOptions.DoNotExpandEnvironmentNames));
                Assert.Equal(new[] { "a", "b" }, values.GetValue("Multi"));
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, values.GetValue("Bin"));
                Assert.Null(values.GetValue("Gone"));
                Assert.Null(machine.OpenSubKey(@"SOFTWARE\LhdcRuleTest\Doomed"));
            }
        }

        [Fact]
        public void ResolveDriverPackageDirectoryProbesRootThenArchitectureThenLhdcFolders()
        {
            string root = Harness.NewFolder();
            object x64 = Harness.New("DriverArchitectureInfo", "x64", "x64", new[] { "ntamd64" });
            Func<object> resolve = () => Harness.Call("ResolveDriverPackageDirectory", root, x64);

            Directory.CreateDirectory(Path.Combine(root, "x64", "sub"));
            File.WriteAllText(Path.Combine(root, "x64", "sub", "deep.inf"), "");
            // An INF one folder deeper than x64 is not found, so the result is null.
            Assert.Null(resolve());

            Directory.CreateDirectory(Path.Combine(root, "LHDC", "x64"));
            File.WriteAllText(Path.Combine(root, "LHDC", "x64", "a.inf"), "");
            // Each step adds a file to a folder probed earlier, and that folder then wins. Only
            // LHDC/x64 has an INF at first. Adding LHDC/b.inf gives LHDC. The x64 folder counts
            // because of the installer exe alone, with no INF beside it. The root wins last.
            Assert.Equal(Path.Combine(root, "LHDC", "x64"), resolve());
            File.WriteAllText(Path.Combine(root, "LHDC", "b.inf"), "");
            Assert.Equal(Path.Combine(root, "LHDC"), resolve());
            File.WriteAllText(Path.Combine(root, "x64", "bridevio_lhdcdrv_inst.exe"), "");
            Assert.Equal(Path.Combine(root, "x64"), resolve());
            File.WriteAllText(Path.Combine(root, "c.inf"), "");
            Assert.Equal(root, resolve());
        }

        /// <summary>
        /// A raw SMBIOS table as the firmware gives it: a BIOS structure, one with no strings, the
        /// baseboard (product is its second string) and the end structure.
        /// </summary>
        private static void UseBoard(string product)
        {
            var table = new List<byte> { 0, 4, 0, 0 };
            table.AddRange(Encoding.ASCII.GetBytes("Bios Maker\0\0"));
            table.AddRange(new byte[] { 1, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
            table.AddRange(new byte[] { 2, 8, 2, 0, 1, 2, 0, 0 });
            table.AddRange(Encoding.ASCII.GetBytes("Board Maker\0" + product + "\0\0"));
            table.AddRange(new byte[] { 127, 4, 3, 0, 0, 0 });
            // Writes the table to a new folder and sets WINAPI_SMBIOS for the whole process, so
            // the board stays in place for later calls until another UseBoard.
            string file = Path.Combine(Harness.NewFolder(), "DMI");
            File.WriteAllBytes(file, table.ToArray());
            Environment.SetEnvironmentVariable("WINAPI_SMBIOS", file);
        }

        [Fact]
        public void GetBaseboardProductFindsTheBoardAfterOtherStructures()
        {
            UseBoard("LHDC Board 7");
            // The board name is found even though other structures come before the baseboard.
            Assert.Equal("LHDC Board 7", Harness.Call("GetBaseboardProduct"));
        }

        [Fact]
        public void BoardCheckNeedsTheBoardInProductListUnlessTestGuidMatchesOrTypeIsDemo()
        {
            UseBoard("Board B");
            object product = ReadConfig("type=Product\nproduct_list=Board A, Board B\ntest_guid=ABC-123\n");
            object other = ReadConfig("type=Product\nproduct_list=Board A\ntest_guid=ABC-123\n");

            // Board B is in the product list, so the check passes with no guid at all.
            Assert.Equal(true, Harness.Call("RunPreInstallCheck", product, null));
            // The board is not listed and the guid does not match, so the check fails.
            Assert.Equal(false, Harness.Call("RunPreInstallCheck", other, "wrong"));
            // The guid matches despite differing case, which lets an unlisted board pass.
            Assert.Equal(true, Harness.Call("RunPreInstallCheck", other, "abc-123"));
            // With type Demo the board is not needed.
            Assert.Equal(true, Harness.Call("RunPreInstallCheck", ReadConfig("type=Demo\nproduct_list=Board A\n"), null));
        }
    }
}
