/*
 * Builds and uploads a description of this machine's audio setup. It covers host and OS data, the
 * located DAW executable with its version, bitness and hash, and the VST plugin DLLs found in the
 * standard plugin folders. ReportInstallationState writes the report as indented snake_case JSON
 * to installation.json under the root dot directory and passes that file path to the API client.
 * SendInstallationReport limits this to once a day. Bitness comes from the machine field of each
 * file's PE header. LocatePluginPlans is a separate search that reads install folders from the
 * registry, or else scans every ready local drive with an external utility process.
 */
using log4net;
using Newtonsoft.Json;
using Jalsatro.Api;
using Jalsatro.Api.Models;
using Jalsatro.Applications;
using Jalsatro.Extensions;
using static Jalsatro.Extensions.ExternalProcess;
using Jalsatro.Interfaces;
using BelreVel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace Jalsatro.WinClient.Business
{
    public class MachineBusiness
    {
        private const string PluginFolderName = "vstplugins";
        private const string PluginAltFolderName = @"steinberg\vstplugins";

        private static readonly ILog Log = LogManager.GetLogger(typeof(MachineBusiness));

        private readonly IApiClient _apiClient;
        /// <summary>
        /// MinValue makes the first SendInstallationReport call always run the report.
        /// </summary>
        private DateTime _lastReportTime = DateTime.MinValue;

        public MachineBusiness()
        {
            _apiClient = CommonServiceLocator.ServiceLocator.Current.GetInstance<IApiClient>();
        }

        /// <summary>
        /// Runs at most once per day per instance. _lastReportTime moves only when
        /// ReportInstallationState completes without throwing, so a failed attempt is retried on
        /// the next call. A non-success API response is only logged inside ReportInstallationState,
        /// so it still counts as done. Being async void, it returns to the caller at the first
        /// await, and errors show up only in the log.
        /// </summary>
        public async void SendInstallationReport()
        {
            if (DateTime.Now - _lastReportTime > TimeSpan.FromDays(1))
            {
                try
                {
                    await ReportInstallationState();
                    _lastReportTime = DateTime.Now;
                }
                catch (Exception ex)
                {
                    // Ignore any errors, if we fail it's ok to try again later.
                    LogHelper.ExceptionUnhandled(Log, "Installation report", ex);
                }
            }
        }

        public async Task ReportInstallationState()
        {
            var reportFilePath = Path.Combine(JalsatroDirectory.GetRootDotJalsatroDir(), "installation.json");
            if (File.Exists(reportFilePath))
            {
                File.Delete(reportFilePath);
            }

            var user = PersistableApplicationState.Instance.GetUserInfo();
            var report = new Installation()
            {
                MachineId = PersistableApplicationState.Instance.GetMachineId(),
                UserId = user.Id,
                GivenName = user.UserName,
                Hostname = Dns.GetHostName(),
                Os = "Windows",
                OsVersion = Diagnostics.ModernOSVersion,
            };

            // The DAW entry is optional. When the executable is not found, or reading its hash,
            // version or bitness throws, the error is logged, the DAW list stays unset and the
            // rest of the report continues.
            try
            {
                // The executable search runs on the thread pool so the caller is not blocked while
                // it looks for the file.
                var abletonExe = await Task.Run(() => AbletonApplication.FindAbletonExe());
                if (abletonExe != null)
                {
                    var abletonHash = await abletonExe.GetFileHashAsync();
                    DawInfo abletonInfo = new DawInfo()
                    {
                        Version = Ableton.FindVersion().FileVersion,
                        Bits = GetBitnessArgument(abletonExe),
                        FileHash = abletonHash,
                    };
                    report.Ableton = new List<DawInfo>() { abletonInfo };
                }
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Ableton info load", ex);
            }

            report.Plugins = await LocateVstPlugins();

            // Property names go through LowerCaseUnderscoreContractResolver, so MachineId is
            // written as machine_id and OsVersion as os_version.
            using (StreamWriter file = File.CreateText(reportFilePath))
            {
                JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings()
                {
                    Formatting = Formatting.Indented,
                    ContractResolver = new LowerCaseUnderscoreContractResolver()
                });
                serializer.Serialize(file, report);
            }

            LogHelper.AppEventDetail(Log, "Sending installation report with {0} plugins.", report.Plugins.Count);
            // The API client gets the path of the JSON file, not the report object, so the file
            // has to be complete and closed by now; the using block above ensures that.
            var result = await _apiClient.ReportMachineInstallationAsync(reportFilePath);
            if (!result.IsSuccess())
            {
                Log.ErrorFormat("Sending machine installation report request failed with {0}: {1}", result.StatusCode, result.Body);
            }
        }

        /// <summary>
        /// Checks four folders in a fixed order and appends everything to one list.
        /// </summary>
        public static async Task<List<Plugin>> LocateVstPlugins()
        {
            var plugins = new List<Plugin>();

            await AddPluginsForFolder(plugins, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), PluginFolderName));
            await AddPluginsForFolder(plugins, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), PluginAltFolderName));
            await AddPluginsForFolder(plugins, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), PluginFolderName));
            await AddPluginsForFolder(plugins, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), PluginAltFolderName));

            return plugins;
        }

        /// <summary>
        /// Only DLLs directly in the folder are read, not subfolders, and a missing folder adds
        /// nothing. Failures are isolated per field: a hash or version that cannot be read stays an
        /// empty string and an unreadable header gives 0 bits, so every DLL still yields one entry.
        /// </summary>
        private static async Task AddPluginsForFolder(List<Plugin> plugins, string hostFolderPath)
        {
            if (Directory.Exists(hostFolderPath))
            {
                foreach (var file in Directory.GetFiles(hostFolderPath, "*.dll"))
                {
                    var pluginName = Path.GetFileNameWithoutExtension(file);

                    string hash = string.Empty;
                    try
                    {
                        hash = await file.GetFileHashAsync();
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ExceptionHandled(Log, "Hash for " + file, ex);
                    }

                    string version = string.Empty;
                    try
                    {
                        version = FileVersionInfo.GetVersionInfo(file).FileVersion;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.ExceptionHandled(Log, "Version for " + file, ex);
                    }

                    int bits = GetBitnessArgument(file);
                    plugins.Add(new Plugin()
                    {
                        Name = pluginName,
                        Version = version,
                        FileHash = hash,
                        Type = "VST",
                        Bits = bits,
                        Platform = "windows-intel",
                    });
                }
            }
        }

        /// <summary>
        /// Maps the PE machine field to 32 for I386 and to 64 for Amd64 or IA64. Any other value,
        /// or a header that cannot be read, gives 0, and the file is still reported rather than
        /// skipped.
        /// </summary>
        private static int GetBitnessArgument(string file)
        {
            int bits = 0;
            try
            {
                var machine = GetDllMachineType(file);
                if (machine == MachineType.I386)
                {
                    bits = 32;
                }

                if (machine == MachineType.Amd64 ||
                    machine == MachineType.IA64)
                {
                    bits = 64;
                }
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Bitness of " + file, ex);
            }

            return bits;
        }

        // Values from http://support.microsoft.com/kb/121039
        // and http://msdn.microsoft.com/en-gb/library/windows/desktop/ms680313(v=vs.85).aspx
        private enum MachineType : ushort
        {
            Unknown = 0x0,
            Amd64 = 0x8664,
            I386 = 0x014c,    // Intel 386.
            IA64 = 0x0200
        }

        /// <summary>
        /// Worked example: if the int at 0x3C reads 0x80, the signature is read at offset 0x80 and
        /// the two-byte machine field right after it at 0x84. A mismatched signature throws, which
        /// callers catch and turn into 0 bits. Machine values not in the enum are still cast and
        /// returned.
        /// </summary>
        private static MachineType GetDllMachineType(string dllPath)
        {
            // Offset to PE header is always at 0x3C.
            // The PE header starts with "PE\0\0" =  0x50 0x45 0x00 0x00
            // Followed by a 2-byte machine type field (see the document above for the enum).
            using (FileStream fs = new System.IO.FileStream(dllPath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(fs))
                {
                    fs.Seek(0x3c, SeekOrigin.Begin);
                    Int32 peOffset = reader.ReadInt32();
                    fs.Seek(peOffset, SeekOrigin.Begin);
                    UInt32 peHead = reader.ReadUInt32();

                    if (peHead != 0x00004550) // "PE\0\0", little-endian
                        throw new Exception("Can't find PE header");

                    var machine = reader.ReadUInt16();
                    return (MachineType)machine;
                }
            }
        }



        /// <summary>
        /// When the installer registry key exists, only the two install folders it names are
        /// searched and no drive is scanned, even if those folders hold nothing. Without the key,
        /// each ready local drive is scanned in turn by an external utility process, and the list
        /// collects every path the scans report.
        /// </summary>
        public static async Task<List<Plugin>> LocatePluginPlans()
        {
            var plugins = new List<Plugin>();
            var fullPath = string.Empty;

            //check registry first 32bit then 64bit
            var serumRegHive =
                RegistryHelper.GetLocalMachineKey("\\SOFTWARE\\XferRecords\\SerumInstallerPrefs", false, true);

            if (serumRegHive != null)
            {
                var install32LocationObject =
                    serumRegHive.GetValue("InstallDirVst32");
                if (install32LocationObject != null)
                    FindSerumDllsInPath(install32LocationObject.ToString(), plugins);

                var install64LocationObject =
                    serumRegHive.GetValue("InstallDirVst64");
                if (install64LocationObject != null)
                    FindSerumDllsInPath(install64LocationObject.ToString(), plugins);

                //return anything we found here
                return plugins;
            }
            else
            {
                //check drives using ace scan
                await Task.Run(async () =>
                {
                    //find and loop drives
                    foreach (var drive in DriveFunctions.GetReadyLocalDrives())
                    {
                        //create a scan task and set up output event
                        var scanSource = new TaskCompletionSource<bool>();

                        var processArguments =
                            ExternalFunctions.GeneratePluginArgsScan(drive.RootDirectory.FullName);
                        LogHelper.AppEventDetail(Log, "Starting external process with: {0}", processArguments);

                        // A separate TaskCompletionSource per drive lets the loop await this
                        // process's exit before the next drive's scan starts.
                        var process = ExternalFunctions.CreateUtilityProcess(processArguments);
                        process.EnableRaisingEvents = true;
                        // WaitForExit without a timeout also waits for redirected output to
                        // finish. All output events for this drive have therefore run before the
                        // result is set and the loop moves on.
                        process.Exited += (s, e) =>
                        {
                            process.WaitForExit();
                            scanSource.SetResult(true);
                        };
                        // Runs once per output line. A null Data, which marks the end of the
                        // stream, is dropped by the null-conditional checks, and so is any line
                        // that does not start with Found or lacks a second field.
                        process.OutputDataReceived += (s, e) =>
                        {
                            //split the data retrieved by the |
                            var parts = e.Data?.Split('|');
                            //we expect the first part to be "Found"
                            if (parts?.ElementAtOrDefault(0) != "Found")
                                return;
                            //we expect the second part to be a byte array string that needs pulling out
                            var fullPathBytes = parts.ElementAtOrDefault(1);
                            if (string.IsNullOrWhiteSpace(fullPathBytes))
                                return;
                            //build our path string
                            fullPath = fullPathBytes.ByteArrayStringToString();
                            //do not return if found in recycle bin
                            if (System.Text.RegularExpressions.Regex.IsMatch(fullPath, @"\\\$Recycle.Bin\\", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                                return;
                            //add it to our list
                            plugins.Add(GetPluginFromPath(fullPath));
                        };
                        process.BeginOutputReadLine();
                        await scanSource.Task;
                    }
                });
                return plugins;
            }
        }

        /// <summary>
        /// Lists files and folders that match the pattern in the top level of path only. A missing
        /// path adds nothing, and any error is logged so the other registry folder is still
        /// searched.
        /// </summary>
        private static void FindSerumDllsInPath(string path, List<Plugin> plugins)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (var fullPath in Directory.EnumerateFileSystemEntries(path, "Serum*.dll"))
                    {
                        plugins.Add(GetPluginFromPath(fullPath));
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, $"Error trying to find Serum plugin in {path}", ex);
            }
        }

        /// <summary>
        /// Builds a lighter Plugin than AddPluginsForFolder: only Name, Version and FilePath are
        /// set, with no hash, bitness, type or platform. A version that cannot be read stays an
        /// empty string.
        /// </summary>
        private static Plugin GetPluginFromPath(string fullPath)
        {
            var pluginName = Path.GetFileNameWithoutExtension(fullPath);

            string version = string.Empty;
            try
            {
                version = FileVersionInfo.GetVersionInfo(fullPath).FileVersion;
            }
            catch (Exception ex)
            {
                LogHelper.ExceptionHandled(Log, "Version for " + fullPath, ex);
            }

            return new Plugin()
            {
                Name = pluginName,
                Version = version,
                FilePath = fullPath
            };
        }
    }
}
