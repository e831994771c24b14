using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;


namespace LHDC_Drivers_Installer
{
    /// <summary>
    /// Everything lives in static members, and logEnabled is the only field written after startup,
    /// set by Main before the first log line.
    /// </summary>
    internal class Program
    {

        /// <summary>
        /// The log sits beside the executable rather than in the working directory, so every Log
        /// call appends to the same file wherever Main is started from.
        /// </summary>
        private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriverInstaller.log");

        /// <summary>
        /// Default package root, combined with the current working directory in Main; a second
        /// positional argument replaces the whole path.
        /// </summary>
        private static readonly string DriverRoot_FolderName = "Drivers";
        /// <summary>
        /// Intermediate folder that ResolveDriverPackageDirectory also probes, both on its own and
        /// with the architecture folder beneath it.
        /// </summary>
        private static readonly string Lhdc_FolderName = "LHDC";
        /// <summary>
        /// Replaces the x64 folder name only when Main detects an x64 build below 22000; the INF
        /// tokens for the check stay the same.
        /// </summary>
        private static readonly string Win10x64_FolderName = "win10x64";
        /// <summary>
        /// Bundled installer file name; its presence alone marks a directory as a package, and it
        /// is the tool run with the uninstall_all_drivers and install_driver arguments.
        /// </summary>
        private static readonly string installer_name = "bridevio_lhdcdrv_inst.exe";
        /// <summary>
        /// Fixed table of the three supported targets. The trailing tokens are INF platform
        /// decorations that CheckInfArchitecture searches for in lower-cased INF text, so they must
        /// stay lower case; the GetArchitectureInfo lookups call First on DisplayName and would
        /// throw if an entry were removed.
        /// </summary>
        private static readonly DriverArchitectureInfo[] SupportedDriverArchitectures =
        {
            new DriverArchitectureInfo("x86", "x86", "ntx86"),
            new DriverArchitectureInfo("x64", "x64", "ntamd64"),
            new DriverArchitectureInfo("Arm64", "Arm64", "ntarm64")
        };


        /// <summary>
        /// Without DIGCF_PRESENT, SetupDiGetClassDevs also returns devices that are not attached
        /// right now, so RemoveDevicesByKeyword reaches those too.
        /// </summary>
        private const uint DIGCF_ALLCLASSES = 0x00000004;

        /// <summary>
        /// Process exit codes shared by Main and process_inst: 0 success, -1 failure, 1 success
        /// with a restart needed; Main treats both 0 and 1 from the installer as a successful run.
        /// </summary>
        private const int RET_SUCCESS = 0;
        private const int RET_FAILED = -1;
        private const int RET_REBOOT_NEEDED = 1;
        private const uint MB_ICONERROR = 0x00000010u;
        private const uint MB_ICONQUESTION = 0x00000020u;
        private const uint MB_YESNO = 0x00000004u;
        private const int IDYES = 6;
        /// <summary>
        /// Token access rights RestartSystem needs to read the token and enable the shutdown
        /// privilege on it.
        /// </summary>
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x00000020u;
        private const uint TOKEN_QUERY = 0x00000008u;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002u;
        private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        /// <summary>
        /// Provider signature passed to GetSystemFirmwareTable to select the raw SMBIOS table that
        /// GetBaseboardProduct walks.
        /// </summary>
        private const uint RSMB_SIGNATURE = 0x52534D42u;

        /// <summary>
        /// Matched as a case-insensitive substring of device instance IDs and, with .inf appended,
        /// against the InfPath stored in each registry subkey.
        /// </summary>
        private const string APO_DEVICE_NAME = "LhdcWelveViaGpUsbApo";
        /// <summary>
        /// DLL file name that process_uninstallation looks for under both System32\drivers and
        /// SysWOW64\drivers.
        /// </summary>
        private const string APO_Driver_Name = "LhdcWelveViaGpUsbApo.dll";

        /// <summary>
        /// Key under HKLM that holds the AppVersion value plus one subkey per installed INF;
        /// install, uninstall and the version gate all read or write it.
        /// </summary>
        private const string RegistryBase = @"SOFTWARE\LHDC";

        /// <summary>
        /// Machine values reported by IsWow64Process2; GetArchitectureInfoByMachine maps them to
        /// entries of the architecture table.
        /// </summary>
        private const ushort IMAGE_FILE_MACHINE_I386 = 0x014c;
        private const ushort IMAGE_FILE_MACHINE_ARMNT = 0x01c4;
        private const ushort IMAGE_FILE_MACHINE_AMD64 = 0x8664;
        private const ushort IMAGE_FILE_MACHINE_ARM64 = 0xAA64;
        /// <summary>
        /// Cleared by Main when -nolog appears anywhere in the arguments; Log then returns before
        /// writing to the console or the file.
        /// </summary>
        private static bool logEnabled = true;
        /// <summary>
        /// Suffixes added to the embedded resource prefix in ImportLicenseRegs; the install set is
        /// applied before installing, and the uninstall set both on removal and to roll back a
        /// failed install.
        /// </summary>
        private static readonly string LicenseInstallSubFolder = "install";
        private static readonly string LicenseUninstallSubFolder = "uninstall";


        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool SetupUninstallOEMInf(string infFileName, int flags, IntPtr reserved);

        /// <summary>
        /// Returns INVALID_HANDLE_VALUE (-1) on failure, which RemoveDevicesByKeyword checks; a
        /// valid list must be released with SetupDiDestroyDeviceInfoList.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs(IntPtr ClassGuid, string Enumerator, IntPtr hwndParent, uint Flags);

        /// <summary>
        /// Fails once MemberIndex passes the last device, which is how RemoveDevicesByKeyword ends
        /// its loop.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// Returns a CONFIGRET code where 0 means success; RescanDevices logs any other value.
        /// </summary>
        [DllImport("cfgmgr32.dll", SetLastError = true)]
        private static extern int CM_Reenumerate_DevNode(uint devInst, uint ulFlags);

        /// <summary>
        /// With a null device ID and flags 0 this locates the root of the device tree, the node
        /// RescanDevices re-enumerates.
        /// </summary>
        [DllImport("cfgmgr32.dll", SetLastError = true)]
        private static extern int CM_Locate_DevNode(out uint pdnDevInst, string pDeviceID, uint ulFlags);


        /// <summary>
        /// Turns off System32-to-SysWOW64 redirection for the calling thread of a 32-bit process;
        /// the value it stores must later be passed to Wow64RevertWow64FsRedirection.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        /// <summary>
        /// Returns the button pressed; IDYES (6) comes back when Yes is clicked in an MB_YESNO box.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(
            IntPtr processHandle,
            uint desiredAccess,
            out IntPtr tokenHandle);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValue(
            string lpSystemName,
            string lpName,
            out LUID luid);

        /// <summary>
        /// Called with a buffer length of 0 and null previous-state pointers, so the old privilege
        /// state is not returned to the caller.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(
            IntPtr tokenHandle,
            bool disableAllPrivileges,
            ref TOKEN_PRIVILEGES newState,
            int bufferLength,
            IntPtr previousState,
            IntPtr returnLength);

        /// <summary>
        /// The timeout is in seconds, and with bRebootAfterShutdown set the machine restarts after
        /// the countdown instead of powering off.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool InitiateSystemShutdown(
            string lpMachineName,
            string lpMessage,
            uint dwTimeout,
            bool bForceAppsClosed,
            bool bRebootAfterShutdown);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNativeSystemInfo(out SYSTEM_INFO lpSystemInfo);

        /// <summary>
        /// Missing from older Windows releases; calling it there raises
        /// EntryPointNotFoundException, which GetCurrentOsArchitecture catches to fall back.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsWow64Process2(
            IntPtr processHandle,
            out ushort processMachine,
            out ushort nativeMachine);

        /// <summary>
        /// The ID size is counted in characters; a buffer that is too small makes the call fail and
        /// RemoveDevicesByKeyword skips that device.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool SetupDiGetDeviceInstanceId(
            IntPtr DeviceInfoSet,
            ref SP_DEVINFO_DATA DeviceInfoData,
            StringBuilder DeviceInstanceId,
            int DeviceInstanceIdSize,
            out int RequiredSize);

        /// <summary>
        /// Returns 0xFFFFFFFF when no session is attached to the console, which Main checks before
        /// asking for a user token.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        /// <summary>
        /// Succeeds only for a caller running as LocalSystem with the TCB privilege; otherwise Main
        /// falls back to CreateProcessW in its own session.
        /// </summary>
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUserW(
            IntPtr hToken,
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFOW lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessW(
            string lpApplicationName,
            string lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            ref STARTUPINFOW lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        /// <summary>
        /// Main passes uint.MaxValue, the infinite wait, so it blocks for as long as the control
        /// panel takes to exit.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// Called once with a null buffer to learn the size needed and again with a buffer of that
        /// size; it returns 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(
            uint FirmwareTableProviderSignature,
            uint FirmwareTableID,
            IntPtr pFirmwareTableBuffer,
            uint BufferSize);

        /// <summary>
        /// cbSize must equal the managed size of this struct before every enumeration call or
        /// SetupAPI rejects the struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }
        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID_AND_ATTRIBUTES
        {
            public LUID Luid;
            public uint Attributes;
        }

        /// <summary>
        /// Has room for exactly one privilege, matching the PrivilegeCount of 1 that RestartSystem
        /// sets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID_AND_ATTRIBUTES Privileges;
        }

        /// <summary>
        /// Explicit offsets place OemId over Architecture and Reserved, reproducing the native
        /// union at the head of SYSTEM_INFO.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct PROCESSOR_INFO_UNION
        {
            [FieldOffset(0)]
            public uint OemId;

            /// <summary>
            /// Value read by GetCurrentOsArchitecture and mapped by
            /// GetArchitectureInfoBySystemInfo.
            /// </summary>
            [FieldOffset(0)]
            public ushort Architecture;

            [FieldOffset(2)]
            public ushort Reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_INFO
        {
            public PROCESSOR_INFO_UNION ProcessorInfo;
            public uint PageSize;
            public IntPtr MinimumApplicationAddress;
            public IntPtr MaximumApplicationAddress;
            public IntPtr ActiveProcessorMask;
            public uint NumberOfProcessors;
            public uint ProcessorType;
            public uint AllocationGranularity;
            public ushort ProcessorLevel;
            public ushort ProcessorRevision;
        }

        /// <summary>
        /// cb must hold the marshalled size before a CreateProcess call; Main leaves all other
        /// fields zero so the child gets default window and handle settings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFOW
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        /// <summary>
        /// Both handles come back open; Main closes them after waiting on hProcess.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }


        /// <summary>
        /// Immutable description of one target: DisplayName for lookups and log lines, FolderName
        /// for package probing, tokens for the INF platform check.
        /// </summary>
        private sealed class DriverArchitectureInfo
        {
            public DriverArchitectureInfo(string displayName, string folderName, params string[] infArchitectureTokens)
            {
                DisplayName = displayName;
                FolderName = folderName;
                InfArchitectureTokens = infArchitectureTokens;
            }

            public string DisplayName { get; }

            public string FolderName { get; }

            public string[] InfArchitectureTokens { get; }
        }

        /// <summary>
        /// Parsed form of the embedded licence config; properties stay null or empty when their
        /// keys are absent.
        /// </summary>
        private class InstallConfig
        {
            public string Type { get; set; }
            /// <summary>
            /// Starts empty so RunPreInstallCheck can call Contains even when the config has no
            /// product_list line.
            /// </summary>
            public List<string> ProductList { get; set; } = new List<string>();
            public string TestGuid { get; set; }
            public string Project { get; set; }
        }

        /// <summary>
        /// Opens the file and hands the stream to the stream overload; a missing or unreadable file
        /// gives null, which RunPreInstallCheck treats as no check at all.
        /// </summary>
        private static InstallConfig ReadInstallConfig(string configFilePath)
        {
            if (!File.Exists(configFilePath))
            {
                Log($"Install config not found: {configFilePath}. Skipping pre-install check.");
                return null;
            }

            try
            {
                using (FileStream fs = File.OpenRead(configFilePath))
                {
                    return ReadInstallConfig(fs);
                }
            }
            catch (Exception ex)
            {
                Log($"ReadInstallConfig error: {ex.Message}. Skipping pre-install check.");
                return null;
            }
        }

        /// <summary>
        /// Parses key=value lines into an InstallConfig. Blank lines, lines starting with # or ;,
        /// and lines without '=' are skipped; keys compare ignoring case and unknown keys are
        /// ignored; when a key repeats, the last line wins. The reader disposes the stream, and any
        /// read error returns null so a half-read config is never used.
        /// </summary>
        private static InstallConfig ReadInstallConfig(Stream stream)
        {
            if (stream == null)
            {
                Log("Install config stream is null. Skipping pre-install check.");
                return null;
            }

            InstallConfig config = new InstallConfig();
            try
            {
                using (StreamReader reader = new StreamReader(stream, detectEncodingFromByteOrderMarks: true))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        string trimmed = line.Trim();
                        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                            continue;
                        // Splits at the first '=' only, so a value may itself contain '='; for
                        // example 'project = a=b' gives key project and value a=b.
                        int eqIndex = trimmed.IndexOf('=');
                        if (eqIndex < 0)
                            continue;
                        string key = trimmed.Substring(0, eqIndex).Trim();
                        string value = trimmed.Substring(eqIndex + 1).Trim();
                        // product_list is split on commas with each item trimmed and empty items
                        // dropped, so 'A, B,,C' becomes the three entries A, B and C.
                        if (key.Equals("type", StringComparison.OrdinalIgnoreCase))
                            config.Type = value;
                        else if (key.Equals("product_list", StringComparison.OrdinalIgnoreCase))
                            config.ProductList = new List<string>(
                                value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()));
                        else if (key.Equals("test_guid", StringComparison.OrdinalIgnoreCase))
                            config.TestGuid = value;
                        else if (key.Equals("project", StringComparison.OrdinalIgnoreCase))
                            config.Project = value;
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"ReadInstallConfig error: {ex.Message}. Skipping pre-install check.");
                return null;
            }

            // Shows at most the first 8 characters of the test GUID followed by '...', so a long
            // GUID appears in the console and log only in shortened form; shorter values are shown
            // whole and a missing one as (null).
            string guidSafe = string.IsNullOrEmpty(config.TestGuid) ? "(null)" : (config.TestGuid.Length > 8 ? config.TestGuid.Substring(0, 8) + "..." : config.TestGuid);
            Log($"Install config loaded: type={config.Type}, project={config.Project}, guid={guidSafe}");
            return config;
        }

        /// <summary>
        /// Walks the raw SMBIOS table to find the first type 2 (baseboard) structure and returns
        /// its product string, or null when the table cannot be read or has no such structure. Each
        /// structure is a formatted block whose length is in its second byte, followed by a string
        /// area closed by two zero bytes; the walk skips both parts to reach the next structure.
        /// </summary>
        private static string GetBaseboardProduct()
        {
            // The first call passes no buffer and only reports how many bytes the table needs.
            uint size = GetSystemFirmwareTable(RSMB_SIGNATURE, 0, IntPtr.Zero, 0);
            if (size == 0) { Log("GetSystemFirmwareTable returned size 0."); return null; }

            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (GetSystemFirmwareTable(RSMB_SIGNATURE, 0, buffer, size) == 0)
                { Log("GetSystemFirmwareTable read failed."); return null; }

                // The returned buffer starts with an 8-byte header whose 32-bit field at offset 4
                // gives the table length; the structures follow right after it.
                int tableLength = Marshal.ReadInt32(buffer, 4);
                IntPtr tableStart = new IntPtr(buffer.ToInt64() + 8);

                int offset = 0;
                while (offset < tableLength - 4)
                {
                    byte type = Marshal.ReadByte(tableStart, offset);
                    byte length = Marshal.ReadByte(tableStart, offset + 1);

                    // A formatted length of at least 6 is required so that the product string
                    // index at offset 5 lies inside the structure.
                    if (type == 2 && length >= 6)
                    {
                        // Byte 5 of the baseboard structure holds the 1-based index of the product
                        // string, and the string area begins right after the formatted part at
                        // offset + length.
                        byte productIndex = Marshal.ReadByte(tableStart, offset + 5);
                        int strAreaOffset = offset + length;
                        return ReadSmbiosString(tableStart, tableLength, strAreaOffset, productIndex);
                    }

                    // Scans from the end of the formatted part for the double zero that closes the
                    // string area; a structure with no strings still ends in two zero bytes, so a
                    // structure of length 8 at offset 0 with no strings moves next to 10.
                    int next = offset + length;
                    while (next + 1 < tableLength)
                    {
                        if (Marshal.ReadByte(tableStart, next) == 0 && Marshal.ReadByte(tableStart, next + 1) == 0)
                        { next += 2; break; }
                        next++;
                    }
                    // If no double zero turns up before the end, next stops at tableLength - 1 and
                    // the outer loop condition ends the walk, so null is returned.
                    offset = next;
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return null;
        }

        /// <summary>
        /// Returns the index-th string of a structure's string area, counting from 1, or an empty
        /// string for index 0, which SMBIOS uses for no string. Strings are zero-terminated and
        /// stored back to back, so it skips index - 1 terminators first: with area bytes
        /// 'AB\0CD\0\0' and index 2 it skips 'AB\0' and returns 'CD'. Each byte is cast straight to
        /// a char, and reads stop at tableLength even without a terminator.
        /// </summary>
        private static string ReadSmbiosString(IntPtr tableStart, int tableLength, int strAreaOffset, byte index)
        {
            if (index == 0) { return string.Empty; }
            int pos = strAreaOffset;
            byte curr = 1;
            while (curr < index)
            {
                while (pos < tableLength && Marshal.ReadByte(tableStart, pos) != 0) { pos++; }
                pos++;
                curr++;
            }
            StringBuilder sb = new StringBuilder();
            while (pos < tableLength && Marshal.ReadByte(tableStart, pos) != 0)
            { sb.Append((char)Marshal.ReadByte(tableStart, pos)); pos++; }
            return sb.ToString();
        }

        /// <summary>
        /// Decides whether installation may go on. A null config passes, as do types Demo and NDA
        /// and any unrecognised type, including a missing one, which is trimmed to empty. For
        /// Product, a -test GUID equal to test_guid (ignoring case) skips the board check;
        /// otherwise the SMBIOS baseboard product must be in product_list. Only a Product config
        /// can return false.
        /// </summary>
        private static bool RunPreInstallCheck(InstallConfig config, string testGuid)
        {

            if (config == null) { Log("No install config, pre-install check skipped."); return true; }

            string type = (config.Type ?? string.Empty).Trim();

            if (type.Equals("Demo", StringComparison.OrdinalIgnoreCase) || type.Equals("NDA", StringComparison.OrdinalIgnoreCase))
            {
                Log($"Install type is [{type}], pre-install check not required.");
                return true;
            }

            if (type.Equals("Product", StringComparison.OrdinalIgnoreCase))
            {
                // string.Equals returns false when config.TestGuid is null, so a config with no
                // test_guid line can never be bypassed this way.
                if (!string.IsNullOrEmpty(testGuid) && testGuid.Equals(config.TestGuid, StringComparison.OrdinalIgnoreCase))
                {
                    Log("Test GUID matched, bypassing board check.");
                    return true;
                }
                string currentProduct = GetBaseboardProduct();
                if (currentProduct == null) { Log("Failed to read Baseboard. Installation aborted."); return false; }
                // List.Contains uses ordinal, case-sensitive equality, so the firmware string must
                // equal a trimmed list entry exactly, including case and any spaces the firmware
                // reports.
                if (config.ProductList.Contains(currentProduct)) return true;
                return false;
            }

            Log($"Unknown install type [{type}], pre-install check skipped.");
            return true;
        }


        /// <summary>
        /// Parses the executable's Win32 file version; a missing or non-numeric FileVersion makes
        /// the Version constructor throw, and the exception reaches Main's catch.
        /// </summary>
        private static Version GetCurrentAppFileVersion()
        {
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            return new Version(fvi.FileVersion);
        }

        /// <summary>
        /// Compare current FileVersion with registry value; only allow updating when current is higher
        /// </summary>
        /// <returns>Returns true to continue installation; returns false to skip installation</returns>
        private static bool CheckAppVersionForInstall()
        {
            Version current = GetCurrentAppFileVersion();
            Log($"Current App FileVersion = {current}");

            // CreateSubKey opens the base key for writing and creates it if absent, so even a
            // first run leaves an empty HKLM\SOFTWARE\LHDC behind.
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryBase))
            {
                var obj = key.GetValue("AppVersion");
                if (obj == null)
                {
                    Log("First-time installation, writing version information.");
                    return true;
                }

                // A stored value that does not parse as a Version lets installation go on, the
                // same as no value at all.
                if (!Version.TryParse(obj.ToString(), out var old))
                {
                    Log($"Unable to parse old version number {obj}, overwritten with {current}.");
                    return true;
                }

                if (current > old)
                {
                    Log($"New version {current} > old version {old}, installation allowed and record updated.");
                    return true;
                }
                else
                {
                    Log($"Existing version {old} >= current version {current}, skipping installation process.");
                    return false;
                }

            }
        }

        /// <summary>
        /// Records the current file version as AppVersion; Main calls it only after
        /// process_installation reports at least one published INF, so a failed install keeps the
        /// old value and the next run tries again.
        /// </summary>
        private static void UpgradeAppVersionForInstall()
        {
            Version current = GetCurrentAppFileVersion();
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryBase))
            {
                key.SetValue("AppVersion", current.ToString());
            }
        }

        /// <summary>
        /// Treats build 22000 and above as Windows 11; a missing or non-numeric CurrentBuildNumber
        /// returns false, which on x64 selects the win10x64 folder.
        /// </summary>
        private static bool IsWindows11OrLater()
        {
            object buildValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuildNumber", null);
            return int.TryParse(buildValue?.ToString(), out int build) && build >= 22000;
        }

        /// <summary>
        /// Read DriverVer value from INF file
        /// </summary>
        /// <param name="infPath">INF file path</param>
        /// <returns>DriverVer value; returns "Unknown" if not found</returns>
        private static string GetDriverVersion(string infPath)
        {
            string[] lines = File.ReadAllLines(infPath);
            foreach (string line in lines)
            {
                if (line.Trim().StartsWith("DriverVer", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2)
                        return parts[1].Trim();
                }
            }
            return "Unknown";
        }

        /// <summary>
        /// Returns the value of the first CatalogFile line with exactly one '=', or 'Unknown'; the
        /// prefix test also matches decorated keys such as CatalogFile.NTamd64. InstallDriver uses
        /// the name to find the INF copy the driver store published.
        /// </summary>
        private static string GetCatalogName(string infPath)
        {
            string[] lines = File.ReadAllLines(infPath);
            foreach (string line in lines)
            {
                if (line.Trim().StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = line.Split('=');
                    if (parts.Length == 2)
                        return parts[1].Trim();
                }
            }
            return "Unknown";
        }

        /// <summary>
        /// Finds the published oem*.inf in the Windows INF folder whose CatalogFile line contains
        /// catName, ignoring case, and returns its bare file name such as oem12.inf, or null. The
        /// match is a substring test, the first matching file in directory order wins, and files
        /// that cannot be read are skipped.
        /// </summary>
        private static string FindOemInfByCatalogName(string catName)
        {
            string winPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string infDirectory = Path.Combine(winPath, "INF");

            var oemFiles = Directory.GetFiles(infDirectory, "oem*.inf");

            foreach (var oemFile in oemFiles)
            {
                try
                {

                    foreach (var l in File.ReadAllLines(oemFile))
                    {
                        if (l.Trim().StartsWith("CatalogFile", StringComparison.OrdinalIgnoreCase) && l.ToLower().Contains(catName.ToLower()))
                        {
                            return Path.GetFileName(oemFile);
                        }
                    }

                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// Maps an IMAGE_FILE_MACHINE value to an entry of the table; unlisted values return null
        /// so GetCurrentOsArchitecture can fall back to GetNativeSystemInfo.
        /// </summary>
        private static DriverArchitectureInfo GetArchitectureInfoByMachine(ushort machine)
        {
            switch (machine)
            {
                case IMAGE_FILE_MACHINE_I386:
                    return SupportedDriverArchitectures.First(item => item.DisplayName.Equals("x86", StringComparison.OrdinalIgnoreCase));
                case IMAGE_FILE_MACHINE_ARMNT:
                    // Windows Arm32 editions no longer exist, so treat this as an Arm64-compatible runtime when reported by WOW64.
                    return SupportedDriverArchitectures.First(item => item.DisplayName.Equals("Arm64", StringComparison.OrdinalIgnoreCase));
                case IMAGE_FILE_MACHINE_AMD64:
                    return SupportedDriverArchitectures.First(item => item.DisplayName.Equals("x64", StringComparison.OrdinalIgnoreCase));
                case IMAGE_FILE_MACHINE_ARM64:
                    return SupportedDriverArchitectures.First(item => item.DisplayName.Equals("Arm64", StringComparison.OrdinalIgnoreCase));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Maps the processor architecture from SYSTEM_INFO: 0 gives x86, 9 gives x64 and 12 gives
        /// Arm64; anything else returns null, which Main reports as unsupported.
        /// </summary>
        private static DriverArchitectureInfo GetArchitectureInfoBySystemInfo(ushort architecture)
        {
            switch (architecture)
            {
                case 0:
                    return SupportedDriverArchitectures.First(item => item.DisplayName.Equals("x86", StringComparison.OrdinalIgnoreCase));
                case 9:
                    return SupportedDriverArchitectures.First(item => item.DisplayName.Equals("x64", StringComparison.OrdinalIgnoreCase));
                case 12:
                    return SupportedDriverArchitectures.First(item => item.DisplayName.Equals("Arm64", StringComparison.OrdinalIgnoreCase));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Finds the architecture of the running OS rather than of this process. IsWow64Process2 is
        /// tried first because nativeMachine reports the host even under WOW64: a 32-bit build on
        /// x64 Windows gets processMachine 0x014C and nativeMachine 0x8664, which maps to x64. If
        /// the call fails, is missing, or reports an unlisted machine, GetNativeSystemInfo decides
        /// instead.
        /// </summary>
        private static DriverArchitectureInfo GetCurrentOsArchitecture()
        {
            try
            {
                if (IsWow64Process2(GetCurrentProcess(), out ushort processMachine, out ushort nativeMachine))
                {
                    Log($"IsWow64Process2: processMachine=0x{processMachine:X4}, nativeMachine=0x{nativeMachine:X4}");
                    var info = GetArchitectureInfoByMachine(nativeMachine);
                    if (info != null)
                    {
                        return info;
                    }

                    Log($"IsWow64Process2 returned unsupported native machine 0x{nativeMachine:X4}, falling back to GetNativeSystemInfo.");
                }
                else
                {
                    Log($"IsWow64Process2 failed, error={Marshal.GetLastWin32Error()}. Falling back to GetNativeSystemInfo.");
                }
            }
            catch (EntryPointNotFoundException)
            {
                Log("IsWow64Process2 is unavailable on this system. Falling back to GetNativeSystemInfo.");
            }

            GetNativeSystemInfo(out SYSTEM_INFO nativeInfo);
            Log($"GetNativeSystemInfo architecture=0x{nativeInfo.ProcessorInfo.Architecture:X4}");
            return GetArchitectureInfoBySystemInfo(nativeInfo.ProcessorInfo.Architecture);
        }

        /// <summary>
        /// A directory counts as a package when it exists and holds the bundled installer or at
        /// least one .inf at its top level; subfolders are not searched.
        /// </summary>
        private static bool DirectoryContainsDriverPayload(string candidateDir)
        {
            if (!Directory.Exists(candidateDir))
            {
                return false;
            }

            if (File.Exists(Path.Combine(candidateDir, installer_name)))
            {
                return true;
            }

            return Directory.GetFiles(candidateDir, "*.inf").Any();
        }

        /// <summary>
        /// Returns the first directory in a fixed probe order that holds a package, or null. For
        /// root R on x64 Windows 11 the order is R, R\x64, R\LHDC, R\LHDC\x64; on older x64 builds
        /// the x64 folder becomes win10x64. Because R itself comes first, a root that already holds
        /// an .inf or the installer wins over any architecture folder, and Distinct drops repeated
        /// paths while keeping the first position.
        /// </summary>
        private static string ResolveDriverPackageDirectory(string driverSrcDir, DriverArchitectureInfo targetArchitecture)
        {
            var candidates = new[]
            {
                driverSrcDir,
                Path.Combine(driverSrcDir, targetArchitecture.FolderName),
                Path.Combine(driverSrcDir, Lhdc_FolderName),
                Path.Combine(driverSrcDir, Lhdc_FolderName, targetArchitecture.FolderName)
            }.Distinct(StringComparer.OrdinalIgnoreCase);

            foreach (var candidate in candidates)
            {
                if (DirectoryContainsDriverPayload(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks only in the resolved package directory itself; a package found through its .inf
        /// files alone has no installer here, and Main then rolls back with the uninstall licence
        /// entries.
        /// </summary>
        private static string ResolveExternalInstallerPath(string driverPackageDir)
        {
            if (string.IsNullOrWhiteSpace(driverPackageDir))
            {
                return null;
            }

            string rootScopedInstaller = Path.Combine(driverPackageDir, installer_name);
            if (File.Exists(rootScopedInstaller))
            {
                return rootScopedInstaller;
            }

            return null;
        }

        /// <summary>
        /// Returns true when any of the target's tokens appears anywhere in the lower-cased INF
        /// text, so an x64 target needs 'ntamd64' somewhere in the file; a mention in a comment
        /// also counts.
        /// </summary>
        private static bool CheckInfArchitecture(string infPath, DriverArchitectureInfo targetArchitecture)
        {
            string content = File.ReadAllText(infPath).ToLowerInvariant();
            return targetArchitecture.InfArchitectureTokens.Any(content.Contains);
        }
        /// <summary>
        /// Writes a timestamped line to the console and appends it to LogPath; an I/O error while
        /// appending goes up to the caller.
        /// </summary>
        private static void Log(string message)
        {
            if (!logEnabled)
            {
                return;
            }
            string log = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
            Console.WriteLine(log);
            File.AppendAllText(LogPath, log + Environment.NewLine);
        }

        ///common functions
        private static string InstallDriver(string infPath, DriverArchitectureInfo targetArchitecture)
        {
            // Installs one INF and records it: the file must exist and name the target platform,
            // otherwise null is returned and nothing is written. After the RunPnputil call it
            // reads DriverVer and CatalogFile, looks up the published oem*.inf by catalog name,
            // and stores these under HKLM\SOFTWARE\LHDC\<INF base name>, the subkey
            // RemoveDeviceAndUninstallAllDrivers later walks. Returns the published INF name, or
            // null when none was found.
            if (!File.Exists(infPath))
            {
                Log($"INF file not found: {infPath}");
                return null;
            }

            if (!CheckInfArchitecture(infPath, targetArchitecture))
            {
                Log($"Driver architecture does not match current OS ({targetArchitecture.DisplayName}). Installation aborted.");
                return null;
            }

            RunPnputil($"/add-driver \"{infPath}\" /subdirs /install");

            // Read driver version
            string driverVer = GetDriverVersion(infPath);
            string catalog = GetCatalogName(infPath);
            string oemInf = FindOemInfByCatalogName(catalog);
            // Write to registry
            string driverName = Path.GetFileNameWithoutExtension(infPath);
            // One subkey per INF base name, so two INFs with the same name share and overwrite one
            // key; InfPath keeps just the file name, which the uninstall path compares with the
            // APO INF name.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryBase + @"\" + driverName))
            {
                key.SetValue("InfPath", Path.GetFileName(infPath));
                key.SetValue("DriverVersion", driverVer);
                key.SetValue("Catalog", catalog);
                // OemInf is written only when the lookup succeeded;
                // RemoveDeviceAndUninstallAllDrivers skips subkeys without it and leaves them in
                // place.
                if (oemInf != null)
                    key.SetValue("OemInf", oemInf);
            }

            Log($"Driver info written to registry under key {driverName}");

            return oemInf;
        }

        /// <summary>
        /// Walks every subkey under the base key, uses its OemInf value to delete the published
        /// driver, then deletes the subkey; subkeys with no OemInf are skipped and remain. For the
        /// APO INF it also removes every device whose instance ID contains APO_DEVICE_NAME.
        /// GetSubKeyNames returns a snapshot array, so deleting subkeys inside the loop does not
        /// disturb the enumeration.
        /// </summary>
        public static void RemoveDeviceAndUninstallAllDrivers(bool removeRootReg = true)
        {
            using (RegistryKey root = Registry.LocalMachine.OpenSubKey(RegistryBase, true))
            {
                if (root == null)
                {
                    Log("No registry base key found, nothing to uninstall.");
                    return;
                }

                // Iterate over all subkeys
                foreach (string subKeyName in root.GetSubKeyNames())
                {
                    using (RegistryKey sub = root.OpenSubKey(subKeyName))
                    {
                        string oemPath = sub?.GetValue("OemInf") as string;
                        if (string.IsNullOrEmpty(oemPath))
                            continue;

                        // The compare ignores case by upper-casing both sides, so a stored InfPath
                        // in any mix of upper and lower case matches the APO INF name.
                        if ((sub?.GetValue("InfPath") as string).ToUpper().Equals((APO_DEVICE_NAME + ".inf").ToUpper()))
                        {
                            RunPnputil($"/delete-driver \"{oemPath}\" /uninstall /force");
                            RemoveDevicesByKeyword(APO_DEVICE_NAME);
                        }
                        else
                        {
                            RunPnputil($"/delete-driver \"{oemPath}\" /uninstall /force");
                        }
                        root.DeleteSubKeyTree(subKeyName, false);
                    }
                }
            }

            // With removeRootReg set, the base key is deleted only once no subkeys remain; values
            // on it, including AppVersion, do not block this, so an uninstall clears the version
            // record while the install path passes false to keep it.
            if (removeRootReg == true)
            {
                using (RegistryKey delRoot = Registry.LocalMachine.OpenSubKey(RegistryBase, true))
                {
                    // Optionally: delete root key
                    if (delRoot == null)
                    {
                        Log("No registry base key found, nothing to uninstall.");
                        return;
                    }
                    if (delRoot.GetSubKeyNames().Length == 0)
                    {
                        Registry.LocalMachine.DeleteSubKey(RegistryBase, false);
                        Log("All registry entries under MyDrivers removed.");
                    }
                }
            }
        }

        /// <summary>
        /// Asks Plug and Play to re-enumerate from the root device node so removed or newly
        /// registered drivers are picked up; if the root node cannot be located nothing is logged.
        /// </summary>
        public static void RescanDevices()
        {
            Log("Rescanning devices...");

            int result = CM_Locate_DevNode(out uint devRoot, null, 0);
            if (result == 0)
            {
                int ret = CM_Reenumerate_DevNode(devRoot, 0);
                if (ret == 0)
                    Log("Rescan completed.");
                else
                    Log($"CM_Reenumerate_DevNode failed, error={ret}");
            }
        }


        /// <summary>
        /// Enumerates every device of every class, present or not, and for each instance ID
        /// containing keyword (ignoring case) logs it and passes it to RunPnputil with
        /// /remove-device. The device list is released in the finally block whether or not a device
        /// matched.
        /// </summary>
        public static void RemoveDevicesByKeyword(string keyword)
        {
            IntPtr deviceInfoSet = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES);
            if (deviceInfoSet == new IntPtr(-1))
            {
                Log($"SetupDiGetClassDevs failed, error={Marshal.GetLastWin32Error()}");
                return;
            }

            try
            {
                uint index = 0;
                SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
                devInfo.cbSize = Marshal.SizeOf(devInfo);

                // The index climbs from 0 until enumeration fails past the last device; any other
                // enumeration failure ends the loop the same way.
                while (SetupDiEnumDeviceInfo(deviceInfoSet, index, ref devInfo))
                {
                    // Get device instance ID
                    StringBuilder devInstId = new StringBuilder(512);
                    int requiredSize;
                    // An instance ID longer than the 512-character buffer makes the call fail, and
                    // that device is skipped without a log line.
                    if (SetupDiGetDeviceInstanceId(deviceInfoSet, ref devInfo, devInstId, devInstId.Capacity, out requiredSize))
                    {
                        string instId = devInstId.ToString();
                        if (instId.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            Log("Device found: " + instId);
                            // Use pnputil to remove device
                            RunPnputil($"/remove-device \"{instId}\"");
                        }
                    }

                    index++;
                    // cbSize is reset on each pass so the struct stays valid for the next
                    // enumeration call.
                    devInfo.cbSize = Marshal.SizeOf(devInfo);
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }

        /// <summary>
        /// Runs pnputil from the System folder chosen as RunRegSvr chooses it, through process_inst
        /// (hidden, output captured and logged), and logs its exit code.
        /// </summary>
        private static void RunPnputil(string arguments)
        {
            int exitCode = process_inst(SystemToolPath("pnputil.exe"), arguments);
            Log($"pnputil {arguments} returned exit code {exitCode}.");
        }

        /// <summary>
        /// In a 32-bit process on 64-bit Windows, System32 would be redirected to SysWOW64, so the
        /// Sysnative alias is used to reach the 64-bit copy of the tool; otherwise the System
        /// folder is used.
        /// </summary>
        private static string SystemToolPath(string toolName)
        {
            // Tools are located in System32, but on 64-bit systems they may need 32/64-bit selection
            // Use absolute path first
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
            {
                // 32-bit process on 64-bit system, redirect to Sysnative
                return Path.Combine(Environment.GetEnvironmentVariable("windir"), "Sysnative", toolName);
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), toolName);
        }

        /// <summary>
        /// Runs regsvr32 with the given arguments and waits for it. In a 32-bit process on 64-bit
        /// Windows, System32 would be redirected to SysWOW64, so the Sysnative alias is used to
        /// reach the 64-bit copy; otherwise the System folder is used. If the chosen path does not
        /// exist it returns without logging, and the runas verb asks for elevation through the
        /// shell, which is why UseShellExecute is on.
        /// </summary>
        private static void RunRegSvr(string arguments)
        {
            string regsvrPath = SystemToolPath("regsvr32.exe");



            // Check if file exists
            if (!File.Exists(regsvrPath))
            {
                return;
            }

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = regsvrPath,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using (var proc = new Process { StartInfo = psi })
            {
                proc.Start();
                proc.WaitForExit();
                Log($"{regsvrPath} has been attempted to unregister.");
            }
        }


        /// <summary>
        /// Applies every embedded resource whose name starts with
        /// LHDC_Drivers_Installer.Resources.reg.&lt;subFolder&gt;. in name order, so a later
        /// resource can override values set by an earlier one. Each resource is read as UTF-8
        /// unless a byte-order mark names another encoding, which also covers UTF-16 .reg exports,
        /// and is passed whole to ApplyRegContent. Finding no matching resources only logs.
        /// </summary>
        private static void ImportLicenseRegs(string subFolder)
        {
            string prefix = $"LHDC_Drivers_Installer.Resources.reg.{subFolder}.";

            var resourceNames = Assembly.GetExecutingAssembly()
                .GetManifestResourceNames()
                .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .OrderBy(n => n)
                .ToArray();

            if (resourceNames.Length == 0)
            {
                Log($"No embedded license reg resources found for subfolder: {subFolder}");
                return;
            }

            foreach (string resName in resourceNames)
            {
                using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
                {
                    if (stream == null) continue;
                    Log("Applying license");
                    using (var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true))
                    {
                        ApplyRegContent(reader.ReadToEnd());
                    }
                }
            }
        }

        /// <summary>
        /// Maps a hive name, in any case, to a base key in the 64-bit view, so a 32-bit process
        /// writes the native keys rather than their WOW6432Node copies; an unknown name logs and
        /// returns null, and the caller skips that key. The caller disposes the returned key.
        /// </summary>
        private static RegistryKey OpenRootKey(string rootName)
        {
            switch (rootName.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                case "HKCU":
                case "HKEY_CURRENT_USER":
                    return RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                case "HKCR":
                case "HKEY_CLASSES_ROOT":
                    return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64);
                case "HKEY_USERS":
                case "HKU":
                    return RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Registry64);
                default:
                    Log($"Unknown registry hive: {rootName}");
                    return null;
            }
        }

        /// <summary>
        /// Turns comma-separated hex pairs into bytes, for example '01,ff, 0a' gives 0x01, 0xFF and
        /// 0x0A; empty pieces are dropped, so an empty string gives an empty array, and a piece
        /// that is not hex throws FormatException.
        /// </summary>
        private static byte[] ParseHexBytes(string hexStr)
        {
            string[] parts = hexStr.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] result = new byte[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                result[i] = Convert.ToByte(parts[i].Trim(), 16);
            return result;
        }

        /// <summary>
        /// Applies the text of a .reg file in two passes: first it joins continued lines, then it
        /// replays key and value lines against the registry. A [key] line opens or creates that key
        /// for writing and later value lines go to it, while [-key] deletes the whole tree. Values
        /// support @= for the default value, '-' for deletion, dword, hex(b), hex(2), hex(7), hex
        /// and quoted strings. An exception on any line is logged and stops the rest of the file,
        /// while writes already made stay.
        /// </summary>
        private static void ApplyRegContent(string regText)
        {
            var rawLines = regText.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);


            // Merge backslash-continued lines (and, for hex(7)/hex(2), the subsequent lines until the merged line stops ending with '\')
            var merged = new List<string>();
            StringBuilder currentLine = null;

            foreach (string raw in rawLines)
            {
                if (currentLine != null)
                {
                    // Current is in continuation mode
                    string content = raw.TrimStart();
                    // Inside a continuation, leading indentation is dropped and a trailing
                    // backslash keeps the merge going, so '"Data"=hex:01,02,\' followed by '
                    // 03,04' becomes '"Data"=hex:01,02,03,04'.
                    if (content.EndsWith("\\"))
                    {
                        currentLine.Append(content.Substring(0, content.Length - 1));
                        // continue in continuation mode
                    }
                    else
                    {
                        currentLine.Append(content);
                        merged.Add(currentLine.ToString());
                        currentLine = null;
                    }
                    continue;
                }

                string trimmed = raw.TrimEnd();
                // If it's hex(?:xx) and ends with ',\', or it simply ends with '\' (not a standard line)
                bool isHexContinuation = (trimmed.EndsWith("\\") &&
                    (!raw.TrimStart().StartsWith(";") &&
                     !raw.TrimStart().StartsWith("[")));
                // Comment lines and key lines never start a continuation, even when they end with
                // a backslash.
                if (isHexContinuation)
                {
                    currentLine = new StringBuilder(trimmed.Substring(0, trimmed.Length - 1));
                }
                else
                {
                    merged.Add(raw);
                }
            }

            // A file that ends while still in a continuation keeps the partial line instead of
            // dropping it.
            if (currentLine != null) merged.Add(currentLine.ToString());

            // Apply merged line by line
            RegistryKey currentKey = null;
            try
            {
                foreach (string mLine in merged)
                {
                    string line = mLine.Trim();
                    // Skips blank lines, ; comments and the version header line, all tested after
                    // trimming.
                    if (string.IsNullOrEmpty(line) || line.StartsWith(";") ||
                        line.StartsWith("Windows Registry Editor"))
                        continue;

                    // Handle key delete-only operation: [-HKEY_LOCAL_MACHINE\...]
                    if (line.StartsWith("["))
                    {
                        // The previous key is closed before any key line, including a delete line,
                        // so value lines after a [-key] line are ignored until the next [key].
                        currentKey?.Dispose();
                        currentKey = null;

                        // Uses the last ']' so a path containing ']' still parses; a line without
                        // ']' is skipped and leaves no key open.
                        int bracketEnd = line.LastIndexOf(']');
                        if (bracketEnd < 0) continue;

                        string keyPath = line.Substring(1, bracketEnd - 1);

                        // Delete form: the path is split into hive, parent and last name, so
                        // [-HKEY_LOCAL_MACHINE\SOFTWARE\A\B] opens SOFTWARE\A and deletes B with
                        // its whole subtree. A missing parent or key is ignored, and a path naming
                        // only a hive is skipped.
                        if (keyPath.StartsWith("-"))
                        {
                            // Delete-only: [-HKEY_...]
                            keyPath = keyPath.Substring(1);
                            int slashIdx = keyPath.IndexOf('\\');
                            if (slashIdx < 0) continue;
                            string deleteRoot = keyPath.Substring(0, slashIdx);
                            string deletePath = keyPath.Substring(slashIdx + 1);

                            int lastSlash = deletePath.LastIndexOf('\\');
                            string deleteParent = lastSlash >= 0 ? deletePath.Substring(0, lastSlash) : null;
                            string deleteName = lastSlash >= 0 ? deletePath.Substring(lastSlash + 1) : deletePath;

                            using (var hRoot = OpenRootKey(deleteRoot))
                            {
                                if (hRoot == null) continue;

                                if (deleteParent != null)
                                {
                                    using (var hParent = hRoot.OpenSubKey(deleteParent, true))
                                    {
                                        hParent?.DeleteSubKeyTree(deleteName, false);
                                    }
                                }
                                else
                                {
                                    hRoot.DeleteSubKeyTree(deleteName, false);
                                }
                            }
                            Log("Deleted key");
                            continue;
                        }

                        int slashPos = keyPath.IndexOf('\\');
                        if (slashPos < 0) continue;
                        string rootName = keyPath.Substring(0, slashPos);
                        string subPath = keyPath.Substring(slashPos + 1);

                        using (var root = OpenRootKey(rootName))
                        {
                            if (root == null) continue;
                            // Creates the key if needed and opens it writable; the hive handle is
                            // released right after, and currentKey keeps its own handle until the
                            // next key line or the end of the file.
                            currentKey = root.CreateSubKey(subPath, true);
                        }
                        if (currentKey == null) Log($"Failed to create/open registry key: {keyPath}");
                        continue;
                    }

                    // Value lines before any key, or after a key that failed to open, are skipped.
                    if (currentKey == null) continue;

                    // Parse value name
                    string valueName;
                    string valueData;
                    // The value name is the text between the opening quote and the next quote, and
                    // the data is everything after the following '='; '"Level"=dword:00000010'
                    // gives name Level and data dword:00000010.
                    if (line.StartsWith("@="))
                    {
                        valueName = "";
                        valueData = line.Substring(2);
                    }
                    else if (line.StartsWith("\""))
                    {
                        int end = line.IndexOf('"', 1);
                        if (end < 0) continue;
                        valueName = line.Substring(1, end - 1);
                        int eqIdx = line.IndexOf('=', end + 1);
                        if (eqIdx < 0) continue;
                        valueData = line.Substring(eqIdx + 1);
                    }
                    else continue;

                    // '"Name"=-' deletes the value, and a value that does not exist is not an
                    // error.
                    if (valueData == "-")
                    {
                        currentKey.DeleteValue(valueName, false);
                        continue;
                    }

                    // Match value type
                    if (valueData.StartsWith("dword:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Parses as unsigned hex and then reinterprets as int, because a DWord is
                        // stored from an int; dword:ffffffff becomes -1, whose bits are stored as
                        // 0xFFFFFFFF.
                        uint val = Convert.ToUInt32(valueData.Substring(6), 16);
                        currentKey.SetValue(valueName, (int)val, RegistryValueKind.DWord);
                    }
                    else if (valueData.StartsWith("hex(b):", StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] bytes = ParseHexBytes(valueData.Substring(7));
                        // Reads the first 8 bytes as a little-endian 64-bit value, so
                        // hex(b):01,00,00,00,00,00,00,00 stores 1; fewer than 8 bytes throws and
                        // ends the file.
                        long val = BitConverter.ToInt64(bytes, 0);
                        currentKey.SetValue(valueName, val, RegistryValueKind.QWord);
                    }
                    else if (valueData.StartsWith("hex(2):", StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] bytes = ParseHexBytes(valueData.Substring(7));
                        // The bytes are UTF-16LE as .reg files store them; trailing null
                        // characters are trimmed because SetValue writes its own terminator.
                        string str = Encoding.Unicode.GetString(bytes).TrimEnd('\0');
                        currentKey.SetValue(valueName, str, RegistryValueKind.ExpandString);
                    }
                    else if (valueData.StartsWith("hex(7):", StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] bytes = ParseHexBytes(valueData.Substring(7));
                        // A multi-string holds a null after each item plus one at the end;
                        // trimming the trailing nulls before splitting avoids empty items, so
                        // 'a\0b\0\0' becomes the two strings a and b.
                        string[] multi = Encoding.Unicode.GetString(bytes).TrimEnd('\0').Split('\0');
                        currentKey.SetValue(valueName, multi, RegistryValueKind.MultiString);
                    }
                    else if (valueData.StartsWith("hex:", StringComparison.OrdinalIgnoreCase))
                    {
                        byte[] bytes = ParseHexBytes(valueData.Substring(4));
                        currentKey.SetValue(valueName, bytes, RegistryValueKind.Binary);
                    }
                    else if (valueData.StartsWith("\""))
                    {
                        // Takes the text between the first and last quote and unescapes \" and \\,
                        // so data "C:\\Temp" is stored as C:\Temp.
                        int endQ = valueData.LastIndexOf('"');
                        string str = valueData.Substring(1, endQ - 1)
                            .Replace("\\\"", "\"")
                            .Replace("\\\\", "\\");
                        currentKey.SetValue(valueName, str, RegistryValueKind.String);
                    }
                    else
                    {
                        Log($"Unsupported registry value type for '{valueName}': {valueData}");
                    }
                }
            }
            catch (Exception ex)
            {
                Log($"ApplyRegContent error: {ex.Message}");
            }
            finally
            {
                currentKey?.Dispose();
            }
        }



        /// <summary>
        /// Runs InstallDriver for each top-level .inf in the package directory and returns true
        /// when at least one of them recorded a published INF name; a directory with no INF files
        /// returns false. Main uses the result to choose between recording the new AppVersion and
        /// applying the uninstall licence entries.
        /// </summary>
        private static bool process_installation(string driverPackageDir, DriverArchitectureInfo targetArchitecture)
        {
            bool anyPublished = false;
            string[] infFiles = Directory.GetFiles(driverPackageDir, "*.inf");
            if (infFiles.Length == 0)
            {
                Log($"No INF files found in driver package directory: {driverPackageDir}");
                return false;
            }

            foreach (var inf in infFiles)
            {
                var oemInf = InstallDriver(inf, targetArchitecture);
                Log($"Installation of {Path.GetFileName(inf)} completed, corresponding to {oemInf}.");
                // Once any INF returns a published name the result stays true; results null,
                // oem5.inf, null give true.
                anyPublished = anyPublished || oemInf != null;
            }

            return anyPublished;
        }

        /// <summary>
        /// Removes what earlier runs left: the registry-tracked drivers first, then the APO DLL
        /// from both driver folders after unregistering it, and finally a device rescan.
        /// Redirection is turned off around the file step so a 32-bit process sees the real
        /// System32 and SysWOW64 separately. Any exception is logged and swallowed, so Main carries
        /// on after a failed clean-up.
        /// </summary>
        private static void process_uninstallation(bool removeRootReg = true)
        {
            try
            {
                // 1. Uninstall driver
                RemoveDeviceAndUninstallAllDrivers(removeRootReg);

                IntPtr ptr = IntPtr.Zero;
                Wow64DisableWow64FsRedirection(ref ptr);

                // 2. Delete files
                string winPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                string system32DriverPath = Path.Combine(winPath, "System32", "drivers", APO_Driver_Name);
                string sysWow64DriverPath = Path.Combine(winPath, "SysWOW64", "drivers", APO_Driver_Name);

                bool fileExists = File.Exists(system32DriverPath);
                bool fileExists2 = File.Exists(sysWow64DriverPath);

                if (fileExists == true)
                {
                    RunRegSvr($"/s /u \"{system32DriverPath}\"");
                    // Unregistration runs before the delete, and RunRegSvr waits for regsvr32 to
                    // exit first.
                    File.Delete(system32DriverPath);
                    Log($"{system32DriverPath} file has been deleted.");
                }
                if (fileExists2 == true)
                {
                    RunRegSvr($"/s /u \"{sysWow64DriverPath}\"");
                    File.Delete(sysWow64DriverPath);
                    Log($"{sysWow64DriverPath} file has been deleted.");
                }


                Wow64RevertWow64FsRedirection(ptr);

                // 3. Rescan devices
                RescanDevices();
            }
            catch (Exception ex)
            {
                Log("Operation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Process installation return-code for MSI mode
        /// </summary>
        private static void HandleMsiInstallerExitCode(int exitCode)
        {
            // Only handle -msi mode
            if (exitCode == RET_REBOOT_NEEDED)
            {
                Log("MSI mode reported reboot required; normalizing exit code to success for Windows Installer.");

                // Only exit code 1 reaches this prompt; the caller's exit code is returned
                // unchanged, and choosing No leaves the restart to the user.
                if (MessageBoxW(IntPtr.Zero, "Installation or removal is complete. A restart is required. Restart now?", "Restart", MB_YESNO | MB_ICONQUESTION) == IDYES)
                {
                    RestartSystem();
                }
            }
        }

        /// <summary>
        /// Trigger system restart with a 3-second delay
        /// </summary>
        private static void RestartSystem()
        {
			if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var tokenHandle))
			{
				ShowRebootError("Get process handle fail.");
				return;
			}

			try
			{
				if (!LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, out LUID luid))
				{
					ShowRebootError("Lookup shutdown privilege fail.");
					return;
				}

				var privilegeState = new TOKEN_PRIVILEGES
				{
					PrivilegeCount = 1,
					Privileges = new LUID_AND_ATTRIBUTES
					{
						Luid = luid,
						Attributes = SE_PRIVILEGE_ENABLED
					}
				};

				// The last-error test catches the case where the call reports success without
				// granting the privilege, which happens when the token does not hold
				// SeShutdownPrivilege.
				if (!AdjustTokenPrivileges(tokenHandle, false, ref privilegeState, 0, IntPtr.Zero, IntPtr.Zero) ||
				    Marshal.GetLastWin32Error() != 0)
				{
					ShowRebootError("Adjust shutdown process fail.");
					return;
				}

				if (!InitiateSystemShutdown(null, "System will be restarted in 3 seconds!", 3, false, true))
				{
					ShowRebootError("Display the shutdown dialog box and start the countdown fail.");
					return;
				}

				// Once the restart is scheduled, the privilege is disabled again so the token is
				// left as it was found.
				privilegeState.Privileges.Attributes = 0;
				AdjustTokenPrivileges(tokenHandle, false, ref privilegeState, 0, IntPtr.Zero, IntPtr.Zero);
			}
			finally
			{
				// Runs on every path after the token was opened, including the early returns
				// above.
				CloseHandle(tokenHandle);
			}
		}

		/// <summary>
		/// Logs the message and shows it in a modal error box that blocks until the user dismisses
		/// it.
		/// </summary>
		private static void ShowRebootError(string message)
		{
			Log(message);
			MessageBoxW(IntPtr.Zero, message, "ERROR", MB_ICONERROR);
		}

		/// <summary>
		/// Runs a tool hidden with its output captured and returns its exit code, or -1 when it
		/// cannot be started. Standard error is read alongside standard output, and both are
		/// logged as one line after the tool exits. In MSI mode an exit code of 1 leads to the
		/// restart prompt before returning.
		/// </summary>
		private static int process_inst(string toolName, string arguments, bool msiMode = false)
        {
            int exitCode = RET_FAILED;

            // Configure process startup parameters
            var psi = new ProcessStartInfo
            {
                FileName = toolName,
                Arguments = arguments,
                CreateNoWindow = true,
                UseShellExecute = false,  // Must be false to redirect output
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };


            using (var process = new Process { StartInfo = psi })
            {
                try
                {
                    process.Start();


                    // Read output (optional)
                    var errorRead = process.StandardError.ReadToEndAsync();
                    string output = process.StandardOutput.ReadToEnd();
                    string error = errorRead.Result;

                    process.WaitForExit();
                    exitCode = process.ExitCode;

                    string combinedOutput = string.IsNullOrWhiteSpace(error) ? output : output + "\nError: " + error;
                    Log($"inst: {combinedOutput.Trim()}");
                    if (msiMode)
                    {
                        HandleMsiInstallerExitCode(exitCode);
                    }

                    return exitCode;
                }
                catch (Exception ex)
                {
                    string toolPath = toolName;
                    // A relative name is resolved against the current directory only so the log
                    // line shows where the tool was looked for.
                    if (!Path.IsPathRooted(toolPath))
                    {
                        toolPath = Path.GetFullPath(toolPath);
                    }
                    Log($"inst failed: {ex.Message} (expected tool path: {toolPath})");
                    return exitCode;
                }
            }
        }



        /// <summary>
        /// Wrapper over the Service Control Manager and ServiceController for installing, stopping,
        /// starting and removing Win32 services by name, logging through Program.Log.
        /// </summary>
        public class ServiceHelper
        {
            // ================= Service Control Manager API =================
            private const uint SC_MANAGER_ALL_ACCESS = 0xF003F;
            /// <summary>
            /// Access and creation values passed to CreateService; SERVICE_WIN32_OWN_PROCESS makes
            /// the service run in a process of its own.
            /// </summary>
            private const uint SERVICE_ALL_ACCESS = 0xF01FF;
            private const uint SERVICE_WIN32_OWN_PROCESS = 0x00000010;
            private const uint SERVICE_ERROR_NORMAL = 0x00000001;
            private const uint SERVICE_DEMAND_START = 0x00000003;
            private const uint SERVICE_AUTO_START = 0x00000002;

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint dwDesiredAccess);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr CreateService(
                IntPtr hSCManager,
                string lpServiceName,
                string lpDisplayName,
                uint dwDesiredAccess,
                uint dwServiceType,
                uint dwStartType,
                uint dwErrorControl,
                string lpBinaryPathName,
                string lpLoadOrderGroup,
                IntPtr lpdwTagId,
                string lpDependencies,
                string lpServiceStartName,
                string lpPassword);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern bool DeleteService(IntPtr hService);

            [DllImport("advapi32.dll", SetLastError = true)]
            private static extern bool CloseServiceHandle(IntPtr hSCObject);

            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            private static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, uint dwDesiredAccess);



            // ================= Install service =================
            public static void InstallService(string serviceName, string displayName, string exePath, bool autoStart = true)
            {
                // Creates an own-process service with normal error control that runs as
                // LocalSystem, since no account is given, and autoStart picks automatic or
                // on-demand start. An existing service with the same name is left as it is and
                // only logged; any other failure throws with the Win32 error code. Both handles
                // are closed before returning.
                IntPtr hSCM = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (hSCM == IntPtr.Zero)
                    throw new Exception("OpenSCManager failed, error=" + Marshal.GetLastWin32Error());

                try
                {
                    IntPtr hService = CreateService(
                        hSCM,
                        serviceName,
                        displayName,
                        SERVICE_ALL_ACCESS,
                        SERVICE_WIN32_OWN_PROCESS,
                        autoStart ? SERVICE_AUTO_START : SERVICE_DEMAND_START,
                        SERVICE_ERROR_NORMAL,
                        exePath,
                        null,
                        IntPtr.Zero,
                        null,
                        null,
                        null
                    );

                    if (hService == IntPtr.Zero)
                    {
                        int error = Marshal.GetLastWin32Error();
                        if (error == 1073) // ERROR_SERVICE_EXISTS
                        {
                            Log($"Service \"{serviceName}\" already exists. Skip install.");
                            return;
                        }
                        throw new Exception($"CreateService failed, error={error}");
                    }

                    Log($"Service \"{serviceName}\" installed successfully.");
                    CloseServiceHandle(hService);
                }
                finally
                {
                    CloseServiceHandle(hSCM);
                }
            }

            /// <summary>
            /// Searches the list of Win32 services by name, ignoring case; driver services are not
            /// part of that list.
            /// </summary>
            private static bool ServiceExists(string serviceName)
            {
                return ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
            }

            // Try to stop service
            public static void StopService(string serviceName, int timeoutMilliseconds = 10000)
            {
                // Stops the service only when it is running or paused, then polls for up to
                // timeoutMilliseconds; a missing or already stopped service is left alone.
                if (!ServiceExists(serviceName))
                    return;

                using (ServiceController controller = new ServiceController(serviceName))
                {
                    if (controller.Status == ServiceControllerStatus.Running || controller.Status == ServiceControllerStatus.Paused)
                    {
                        controller.Stop();
                        WaitForServiceStatus(controller, ServiceControllerStatus.Stopped, timeoutMilliseconds);
                        Log($"Service {serviceName} stopped.");
                    }
                }
            }

            /// <summary>
            /// Returns true once the service is stopped, false on timeout or any error. Stop runs
            /// on a worker task so a hanging request cannot hold this call past timeoutMs;
            /// WaitForStatus then waits up to another timeoutMs and throws on timeout, which the
            /// catch turns into false. A service that does not exist makes the Status read throw,
            /// so it also gives false.
            /// </summary>
            public static bool TryStopService(string serviceName, int timeoutMs = 10000)
            {
                using (ServiceController sc = new ServiceController(serviceName))
                {
                    try
                    {
                        if (sc.Status == ServiceControllerStatus.Stopped)
                            return true;

                        Task task = Task.Run(() => sc.Stop());

                        if (!task.Wait(timeoutMs))
                            return false;

                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(timeoutMs));

                        return sc.Status == ServiceControllerStatus.Stopped;
                    }
                    catch (Exception ex)
                    {
                        Log("StopService error: " + ex.Message);
                        return false;
                    }
                }
            }

            /// <summary>
            /// Polls every 500 ms after a fresh Refresh, so a 10000 ms timeout allows at most 20
            /// sleeps, and a timeout that is not a multiple of 500 is overrun by less than one
            /// interval. Returns whether the desired status was reached.
            /// </summary>
            public static bool WaitForServiceStatus(ServiceController controller, ServiceControllerStatus desiredStatus, int timeoutMilliseconds)
            {
                int ms = 0;
                int wait_time = 500;
                controller.Refresh();
                while (controller.Status != desiredStatus && ms < timeoutMilliseconds)
                {
                    Thread.Sleep(wait_time);
                    ms += wait_time;
                    controller.Refresh();
                }

                return controller.Status == desiredStatus;
            }

            // Try to start service
            public static void StartService(string serviceName, int timeoutMilliseconds = 10000)
            {
                // Starts the service only when it is stopped; WaitForStatus throws a timeout
                // exception if it is not running within timeoutMilliseconds, and a missing service
                // returns at once.
                if (!ServiceExists(serviceName))
                    return;

                using (ServiceController controller = new ServiceController(serviceName))
                {
                    if (controller.Status == ServiceControllerStatus.Stopped)
                    {
                        controller.Start();
                        controller.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeoutMilliseconds));
                        Log($"Service {serviceName} started.");
                    }
                }
            }


            // Uninstall service (idempotent)
            public static void UninstallService(string serviceName)
            {
                // If not installed, return success directly
                if (!ServiceExists(serviceName))
                    return;

                // DeleteService only marks the service for removal; the SCM removes it once it is
                // stopped and no handles to it remain, so callers that need it gone should stop it
                // first.
                IntPtr hSCM = OpenSCManager(null, null, SC_MANAGER_ALL_ACCESS);
                if (hSCM == IntPtr.Zero)
                    throw new Exception("OpenSCManager failed: " + Marshal.GetLastWin32Error());

                try
                {
                    IntPtr hService = OpenService(hSCM, serviceName, SERVICE_ALL_ACCESS);
                    if (hService == IntPtr.Zero)
                        return; // Service does not exist; successfully return

                    try
                    {
                        if (!DeleteService(hService))
                            throw new Exception("DeleteService failed: " + Marshal.GetLastWin32Error());
                    }
                    finally
                    {
                        CloseServiceHandle(hService);
                    }
                    Log($"Service {serviceName} uninstalled.");
                }
                finally
                {
                    CloseServiceHandle(hSCM);
                }
            }
        }

        /// <summary>
        /// Parses flags, resolves the architecture and package, then runs install or uninstall in
        /// MSI or standalone mode, returning 0, 1 or -1 as the process exit code; any exception is
        /// logged and gives -1.
        /// </summary>
        static int Main(string[] args)
        {
            int ret = RET_FAILED;

            // -nolog is found in a first pass so that even the '****' start marker is kept out of
            // the log.
            foreach (var arg in args)
            {
                if (arg.Equals("-nolog", StringComparison.OrdinalIgnoreCase))
                {
                    logEnabled = false;
                    break;
                }
            }
            Log("****");
            try
            {
                string func_name = "";
                bool msi_mode = false;
                string testGuid = null;

                if (args.Length == 0)
                {
                    Log("Please input：install 或 uninstall");
                    return ret;
                }

                var positionalArgs = new List<string>();
                for (int index = 0; index < args.Length; index++)
                {
                    string arg = args[index];
                    if (arg.Equals("-msi", StringComparison.OrdinalIgnoreCase))
                    {
                        msi_mode = true;
                    }
                    else if (arg.Equals("-nolog", StringComparison.OrdinalIgnoreCase))
                    {
                        // Already handled before parsing; nothing else to do here.
                    }
                    else if (arg.Equals("-test", StringComparison.OrdinalIgnoreCase))
                    {
                        // -test takes the next argument as the GUID and skips over it; a trailing
                        // -test with nothing after it is ignored.
                        if (index + 1 < args.Length)
                        {
                            testGuid = args[++index];
                        }
                    }
                    else
                    {
                        positionalArgs.Add(arg);
                    }
                }

                if (positionalArgs.Count == 0)
                {
                    Log("Please input：install 或 uninstall");
                    return ret;
                }

                // The first positional argument is the verb, compared ignoring case; an optional
                // second one overrides the package root, and any further ones are ignored.
                func_name = positionalArgs[0];

                // The default root is taken from the current working directory, not the
                // executable's folder, so the result depends on where the tool is started from.
                string driverSrcDir = Path.Combine(Directory.GetCurrentDirectory(), DriverRoot_FolderName);
                if (positionalArgs.Count > 1)
                {
                    driverSrcDir = positionalArgs[1];
                }

                var currentArchitecture = GetCurrentOsArchitecture();
                if (currentArchitecture == null)
                {
                    Log("Unsupported OS architecture. Installation aborted.");
                    return ret;
                }

                // On x64 builds below 22000 a copy of the x64 entry points at the win10x64 folder;
                // the INF tokens are unchanged, so the platform check still looks for ntamd64.
                var targetArchitecture = currentArchitecture;
                if (currentArchitecture.DisplayName.Equals("x64", StringComparison.OrdinalIgnoreCase) &&
                    !IsWindows11OrLater())
                {
                    Log("Detected Windows 10 x64, using win10x64 driver folder.");
                    targetArchitecture = new DriverArchitectureInfo(currentArchitecture.DisplayName, Win10x64_FolderName, currentArchitecture.InfArchitectureTokens);
                }

                if (func_name.ToLower().Equals("install"))
                {
                    // The licence config ships as an embedded resource; if it is absent the stream
                    // is null, ReadInstallConfig returns null and the board check passes.
                    var config = ReadInstallConfig(Assembly.GetExecutingAssembly().GetManifestResourceStream("LHDC_Drivers_Installer.Resources.reg.license_config.ini"));
                    if (!RunPreInstallCheck(config, testGuid))
                    {
                        Log("Pre-install board check failed. Installation aborted.");
                        return ret;
                    }

                    if (msi_mode == true)
                    {
                        // MSI mode always searches the executable's own folder and ignores any
                        // package root given on the command line.
                        string installerBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                        string driverPackageDir = ResolveDriverPackageDirectory(installerBaseDir, targetArchitecture);
                        if (driverPackageDir == null)
                        {
                            Log($"Cannot find MSI driver package directory for OS architecture {currentArchitecture.DisplayName} under {installerBaseDir}.");
                            return ret;
                        }

                        // The control panel is expected in a LhdcControlPanel folder next to this
                        // executable; when it is missing the failure is only logged and
                        // installation still goes on.
                        string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LhdcControlPanel", "LhdcControlPanel.exe");
                        if (!File.Exists(exePath))
                        {
                            Log($"Failed to resolve LhdcControlPanel.exe path: {exePath}");
                            ret = RET_FAILED;
                        }
                        else
                        {
                            string cmdLine = $"\"{exePath}\" --shutdown";
                            string workDir = Path.GetDirectoryName(exePath);
                            bool controlPanelStarted = false;

                            // The first attempt starts the control panel with --shutdown inside
                            // the active console user's session, which needs a user token that
                            // WTSQueryUserToken gives only to a LocalSystem caller.
                            uint sessionId = WTSGetActiveConsoleSessionId();
                            if (sessionId != uint.MaxValue &&
                                WTSQueryUserToken(sessionId, out IntPtr userToken))
                            {
                                var si = new STARTUPINFOW
                                {
                                    cb = Marshal.SizeOf<STARTUPINFOW>()
                                };
                                var pi = new PROCESS_INFORMATION();

                                controlPanelStarted = CreateProcessAsUserW(
                                    userToken,
                                    null,
                                    cmdLine,
                                    IntPtr.Zero,
                                    IntPtr.Zero,
                                    false,
                                    0,
                                    IntPtr.Zero,
                                    workDir,
                                    ref si,
                                    out pi
                                );

                                CloseHandle(userToken);

                                if (controlPanelStarted)
                                {
                                    // Waits without limit for the control panel to exit before the
                                    // drivers are touched, then closes both handles.
                                    WaitForSingleObject(pi.hProcess, uint.MaxValue);
                                    CloseHandle(pi.hProcess);
                                    CloseHandle(pi.hThread);
                                }
                            }

                            // The fallback starts it in this process's own session with the same
                            // command line and working directory.
                            if (!controlPanelStarted)
                            {
                                var si = new STARTUPINFOW
                                {
                                    cb = Marshal.SizeOf<STARTUPINFOW>()
                                };
                                var pi = new PROCESS_INFORMATION();

                                controlPanelStarted = CreateProcessW(
                                    null,
                                    cmdLine,
                                    IntPtr.Zero,
                                    IntPtr.Zero,
                                    false,
                                    0,
                                    IntPtr.Zero,
                                    workDir,
                                    ref si,
                                    out pi
                                );

                                if (controlPanelStarted)
                                {
                                    WaitForSingleObject(pi.hProcess, uint.MaxValue);
                                    CloseHandle(pi.hProcess);
                                    CloseHandle(pi.hThread);
                                }
                            }

                            // A failed launch sets ret to -1, but the steps below still run and
                            // later assignments replace it.
                            if (!controlPanelStarted)
                            {
                                Log("Failed to shutdown LhdcControlPanel.exe");
                                ret = RET_FAILED;
                            }
                        }
                        Log($"Resolved OS architecture: {currentArchitecture.DisplayName}");
                        Log($"Using MSI driver package directory: {driverPackageDir}");
                        // Removes existing drivers through the bundled installer, applies the
                        // install licence entries, then installs; each MSI-mode process_inst call
                        // can show the restart prompt if it exits with 1, and the first call's
                        // exit code is discarded.
                        process_inst(Path.Combine(driverPackageDir, installer_name), "uninstall_all_drivers", msi_mode);
                        ImportLicenseRegs(LicenseInstallSubFolder);
                        ret = process_inst(Path.Combine(driverPackageDir, installer_name), "install_driver", msi_mode);
                        // Codes other than 0 and 1 roll back the licence entries and are handed
                        // back to the caller; 0 and 1 both end in 0, since any restart question
                        // was already asked inside process_inst.
                        if (ret != RET_SUCCESS && ret != RET_REBOOT_NEEDED)
                        {
                            ImportLicenseRegs(LicenseUninstallSubFolder);
                            return ret;
                        }

                        return RET_SUCCESS; // Installation succeeded
                    }
                    else
                    {
                        string driverPackageDir = ResolveDriverPackageDirectory(driverSrcDir, targetArchitecture);
                        if (driverPackageDir == null)
                        {
                            Log($"Cannot find driver package directory for OS architecture {currentArchitecture.DisplayName} under {driverSrcDir}.");
                            return ret;
                        }

                        Log($"Resolved OS architecture: {currentArchitecture.DisplayName}");
                        Log($"Using driver package directory: {driverPackageDir}");

                        // A stored AppVersion equal to or above this build ends the run with
                        // success and changes nothing.
                        if (!CheckAppVersionForInstall())
                        {
                            Log("Check version failed, skip this installation.");
                            ret = RET_SUCCESS;
                            return ret;  // Installation succeeded
                        }

                        // Passing false keeps the base key and its AppVersion while the tracked
                        // drivers and the APO DLL are removed.
                        process_uninstallation(false);
                        ImportLicenseRegs(LicenseInstallSubFolder);

                        string externalInstaller = ResolveExternalInstallerPath(driverPackageDir);
                        if (externalInstaller == null)
                        {
                            Log($"Cannot find external installer under driver package directory: {driverPackageDir}");
                            ImportLicenseRegs(LicenseUninstallSubFolder);
                            return ret;
                        }

                        // Old drivers are removed through the installer first, and its exit code
                        // is only logged; the install_driver code decides whether the run goes on.
                        ret = process_inst(externalInstaller, "uninstall_all_drivers", msi_mode);
                        Log($"Pre-install uninstall returned exit code {ret}.");
                        ret = process_inst(externalInstaller, "install_driver", msi_mode);

                        if (ret != RET_SUCCESS && ret != RET_REBOOT_NEEDED)
                        {
                            Log($"External installer failed with exit code {ret}. Aborting installation.");
                            ImportLicenseRegs(LicenseUninstallSubFolder);
                            return ret;
                        }

                        // Each INF in the package is then recorded under the base key; the version
                        // is saved only when at least one published INF was found, otherwise the
                        // licence entries are rolled back. ret keeps install_driver's 0 or 1
                        // either way, so this branch can exit with 1.
                        if (process_installation(driverPackageDir, currentArchitecture))
                        {
                            UpgradeAppVersionForInstall();
                        }
                        else
                        {
                            // Import the uninstall reg
                            ImportLicenseRegs(LicenseUninstallSubFolder);
                        }
                    }
                }

                else if (func_name.ToLower().Equals("uninstall"))
                {
                    if (msi_mode == true)
                    {
                        // MSI uninstall mirrors MSI install: it closes the control panel the same
                        // way, removes the licence entries, runs the installer's
                        // uninstall_all_drivers and reports 0 once a package directory was found,
                        // whatever the installer returns.
                        string installerBaseDir = AppDomain.CurrentDomain.BaseDirectory;
                        string driverPackageDir = ResolveDriverPackageDirectory(installerBaseDir, targetArchitecture);
                        if (driverPackageDir == null)
                        {
                            Log($"Cannot find MSI driver package directory for OS architecture {currentArchitecture.DisplayName} under {installerBaseDir}.");
                            return ret;
                        }

                        string exePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LhdcControlPanel", "LhdcControlPanel.exe");
                        if (!File.Exists(exePath))
                        {
                            Log($"Failed to resolve LhdcControlPanel.exe path: {exePath}");
                            ret = RET_FAILED;
                        }
                        else
                        {
                            string cmdLine = $"\"{exePath}\" --shutdown";
                            string workDir = Path.GetDirectoryName(exePath);
                            bool controlPanelStarted = false;

                            uint sessionId = WTSGetActiveConsoleSessionId();
                            if (sessionId != uint.MaxValue &&
                                WTSQueryUserToken(sessionId, out IntPtr userToken))
                            {
                                var si = new STARTUPINFOW
                                {
                                    cb = Marshal.SizeOf<STARTUPINFOW>()
                                };
                                var pi = new PROCESS_INFORMATION();

                                controlPanelStarted = CreateProcessAsUserW(
                                    userToken,
                                    null,
                                    cmdLine,
                                    IntPtr.Zero,
                                    IntPtr.Zero,
                                    false,
                                    0,
                                    IntPtr.Zero,
                                    workDir,
                                    ref si,
                                    out pi
                                );

                                CloseHandle(userToken);

                                if (controlPanelStarted)
                                {
                                    WaitForSingleObject(pi.hProcess, uint.MaxValue);
                                    CloseHandle(pi.hProcess);
                                    CloseHandle(pi.hThread);
                                }
                            }

                            // Same fallback as in the install branch: start in this process's own
                            // session when the user-session launch did not happen.
                            if (!controlPanelStarted)
                            {
                                var fallbackSi = new STARTUPINFOW
                                {
                                    cb = Marshal.SizeOf<STARTUPINFOW>()
                                };
                                var fallbackPi = new PROCESS_INFORMATION();

                                controlPanelStarted = CreateProcessW(
                                    null,
                                    cmdLine,
                                    IntPtr.Zero,
                                    IntPtr.Zero,
                                    false,
                                    0,
                                    IntPtr.Zero,
                                    workDir,
                                    ref fallbackSi,
                                    out fallbackPi
                                );

                                if (controlPanelStarted)
                                {
                                    WaitForSingleObject(fallbackPi.hProcess, uint.MaxValue);
                                    CloseHandle(fallbackPi.hProcess);
                                    CloseHandle(fallbackPi.hThread);
                                }
                            }

                            if (!controlPanelStarted)
                            {
                                Log("Failed to shutdown LhdcControlPanel.exe");
                                ret = RET_FAILED;
                            }
                        }
                        Log($"Resolved OS architecture: {currentArchitecture.DisplayName}");
                        Log($"Using MSI driver package directory: {driverPackageDir}");
                        ImportLicenseRegs(LicenseUninstallSubFolder);

                        process_inst(Path.Combine(driverPackageDir, installer_name), "uninstall_all_drivers", msi_mode);
                        return RET_SUCCESS;  // Uninstallation succeeded
                    }
                    else
                    {
                        // Standalone uninstall still needs a package directory, because the
                        // bundled installer there performs the final uninstall_all_drivers step,
                        // whose exit code becomes the process exit code.
                        string driverPackageDir = ResolveDriverPackageDirectory(driverSrcDir, targetArchitecture);
                        if (driverPackageDir == null)
                        {
                            Log($"Cannot find driver package directory for OS architecture {currentArchitecture.DisplayName} under {driverSrcDir}.");
                            return ret;
                        }

                        // Passing true also removes the base key, and with it AppVersion, once
                        // every tracked driver subkey is gone, so the next standalone install
                        // counts as a first install.
                        process_uninstallation(true);
                        ImportLicenseRegs(LicenseUninstallSubFolder);

                        string externalInstaller = ResolveExternalInstallerPath(driverPackageDir);
                        if (externalInstaller == null)
                        {
                            Log($"Cannot find external installer under driver package directory: {driverPackageDir}");
                            return ret;
                        }

                        ret = process_inst(externalInstaller, "uninstall_all_drivers", msi_mode);
                    }
                }



                else
                {
                    // Any other verb is only logged, and ret is still -1 at this point.
                    Log("Unsupported parameter. Please use: install or uninstall.");
                }

                return ret;
            }
            catch (Exception e)
            {
                // Exceptions from any step, such as version parsing or a registry write, end here
                // with -1, and only the message is logged.
                Log(e.Message);
                return ret;
            }

        }
    }

}
