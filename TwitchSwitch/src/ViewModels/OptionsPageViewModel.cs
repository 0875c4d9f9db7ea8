/*
 * Backs the options page with static helpers for several jobs: commercial length and an on-screen
 * timer, the saved Wake-on-LAN address and magic packet, the list of folders scanned for games,
 * the startup registry entry, and import and export of the user games file. State lives in the
 * static OptionsModel and in Settings.Default, so every instance shares it, and
 * MainWindowViewModel.Instance holds the scan status and timer text. The scan list is read from
 * JSON; on first run it is seeded, filled by a drive scan and saved, and later edits save it
 * again. Changes to bound collections made from background threads go through the Dispatcher.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using Newtonsoft.Json;
using TwitchLib.Client.Enums;
using Twitch_Switch.Commands;
using Twitch_Switch.Files;
using Twitch_Switch.Helper;
using Twitch_Switch.Models;
using Twitch_Switch.Properties;
using Debug = System.Diagnostics.Debug;
using Microsoft.Win32;
using System;
using System.Net;
using System.Net.Sockets;
using Twitch_Switch.IoC;
using TwitchLib.Api.Core.Exceptions;

using Timer = System.Timers.Timer;

namespace Twitch_Switch.ViewModels;

public class OptionsPageViewModel : BaseViewModel
{
    public CommandsViewModel CommandModel { get; set; }
    /// <summary>
    /// Static, so the static helpers below can use it; the constructor creates it only once, and
    /// later instances reuse it.
    /// </summary>
    public static OptionsModel OptionsModel { get; set; }
    /// <summary>
    /// Created lazily by TimerStart and then reused; its one-second ticks drive the on-screen
    /// counter.
    /// </summary>
    private static Timer elapsedTimer;

    /// <summary>
    /// Win32 ARP lookup that GetMac uses to turn an IPv4 address into a six-byte hardware address.
    /// </summary>
    [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
    public static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen);

    public OptionsPageViewModel()
    {
        CommandModel = new CommandsViewModel();

        if (OptionsModel == null)
        {
            OptionsModel = new OptionsModel();
        }

        Settings.Default.ShowAddIP = false;

        LoadIPAdresse();

        // Scan locations are loaded here only when the main window's load task exists, has
        // completed, and the welcome message is not set to show again; otherwise this constructor
        // loads nothing.
        if (Null.IsNull(MainWindowViewModel.LoadScanLocationsTask)) return;

        if (MainWindowViewModel.LoadScanLocationsTask.IsCompleted && !MainWindowViewModel.Instance.ShowWelcomeMsgAgain)
        {
            // Runs off the UI thread because a first-run load scans drives; collection updates
            // inside it go back through the Dispatcher.
            Task.Run(() => { LoadScanLocations(); });
        }
    }

    /// <summary>
    /// Because this is async void, callers cannot await it; any exception goes to Error.NewError
    /// instead of being thrown.
    /// </summary>
    public static async void RunCommercial()
    {
        try
        {
            if (await MainWindowViewModel.TwitchHelixApi.StreamLive())
            {
                // Restarts the on-screen counter from 1 whenever an ad is started on a live
                // stream.
                ticks = 1;
                // CommercialDurat normally holds a picker index. GetDuration replaces it with
                // seconds, so index 2 becomes 90, and that value is cast to CommercialLength.
                var commercialDuration = (CommercialLength)GetDuration(Settings.Default.CommercialDurat);
                try
                {
                    await MainWindowViewModel.TwitchHelixApi.StartCommercial(commercialDuration);
                }
                finally
                {
                    // GetDuration overwrote the setting with seconds, so SetDuration must run straight
                    // after, also when the ad fails, to restore the index before saving.
                    SetDuration();
                }
            }
        }
        catch (InternalServerErrorException ex)
        {
            Error.NewError(nameof(RunCommercial), ex);
        }
        catch (Exception ex)
        {
            Error.NewError(nameof(RunCommercial), ex);
        }
    }
    /// <summary>
    /// Maps indices 0 to 5 onto 30 to 180 seconds in steps of 30 and writes the seconds back into
    /// the setting. Any other value is left unchanged and returned as it is.
    /// </summary>
    private static int GetDuration(int duration)
    {
        switch (duration)
        {
            case 0:
                Settings.Default.CommercialDurat = 30;
                break;
            case 1:
                Settings.Default.CommercialDurat = 60;
                break;
            case 2:
                Settings.Default.CommercialDurat = 90;
                break;
            case 3:
                Settings.Default.CommercialDurat = 120;
                break;
            case 4:
                Settings.Default.CommercialDurat = 150;
                break;
            case 5:
                Settings.Default.CommercialDurat = 180;
                break;
        }
        return Settings.Default.CommercialDurat;
    }
    /// <summary>
    /// Reverses GetDuration: 30 to 180 seconds become indices 0 to 5, so 90 becomes 2. Other values
    /// stay as they are, and the setting is saved in every case.
    /// </summary>
    public static void SetDuration()
    {
        switch (Settings.Default.CommercialDurat)
        {
            case 30:
                Settings.Default.CommercialDurat = 0;
                break;
            case 60:
                Settings.Default.CommercialDurat = 1;
                break;
            case 90:
                Settings.Default.CommercialDurat = 2;
                break;
            case 120:
                Settings.Default.CommercialDurat = 3;
                break;
            case 150:
                Settings.Default.CommercialDurat = 4;
                break;
            case 180:
                Settings.Default.CommercialDurat = 5;
                break;
        }
        Settings.Default.Save();
    }

    /// <summary>
    /// Counter shown in the time text. It starts at 1 and is reset by RunCommercial and TimerStop.
    /// </summary>
    private static int ticks = 1;
    /// <summary>
    /// Calling this again restarts the same timer instead of attaching another Elapsed handler.
    /// </summary>
    public static void TimerStart()
    {
        if (Null.IsNull(elapsedTimer))
        {
            elapsedTimer = new Timer(1000);
            elapsedTimer.Elapsed += ElapsedTimer_Elapsed;
        }
        elapsedTimer.Start();
    }

    public static void TimerStop()
    {
        ticks = 1;
        // Shows the reset value straight away instead of waiting for the next tick.
        MainWindowViewModel.Instance.Time = $"Time: {ticks}";
        elapsedTimer?.Stop();
    }

    /// <summary>
    /// Raised on a thread-pool thread, so the bound Time text is set through the Dispatcher. The
    /// first figure is ticks*1000 in milliseconds. The interval is one hour divided by
    /// CommercialRepeat plus one, so CommercialRepeat 3 gives 3600000 / 4 = 900000 ms.
    /// </summary>
    private static void ElapsedTimer_Elapsed(object sender, ElapsedEventArgs e)
    {
        try
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                MainWindowViewModel.Instance.Time =
                    $"Time: {(ticks * 1000)} Interval: {(3600000 / (1 + Settings.Default.CommercialRepeat))}";
            });
            ticks++;
        }
        catch (Exception)
        {
            // A failed dispatch also skips the increment for that tick.
            return;
        }
    }
    #region Wake on lan
    /// <summary>
    /// MacAddress is stored as Base64, and the first six decoded bytes are printed after the IP as
    /// hex pairs joined by hyphens. Fewer than six bytes makes BitConverter throw. With no saved
    /// IP, the text is left as it is.
    /// </summary>
    private static void LoadIPAdresse()
    {
        if (!string.IsNullOrWhiteSpace(Settings.Default.IpAddress))
        {
            OptionsModel.IP =
                $"{Settings.Default.IpAddress} - {BitConverter.ToString(Convert.FromBase64String(Settings.Default.MacAddress), 0, 6)}";
        }
    }

    #endregion
    #region Scan location

    /// <summary>
    /// Reads the saved scan list when the JSON file exists. Otherwise it seeds the list with the
    /// two Program Files folders, adds the results of a drive scan, saves the list and clears
    /// ScanActive.
    /// </summary>
    public static void LoadScanLocations()
    {
        if (!File.Exists(MainWindowViewModel.JsonScanLocationsCollection))
        {
            MainWindowViewModel.Instance.ScanPurpose = "Scanning game folder locations...";
            MainWindowViewModel.Instance.ScanActive = true;
            Application.Current.Dispatcher.Invoke(() =>
            {
                OptionsModel.FilePathCollection.Clear();
                // Puts the folder's last path segment under C:\, so Program Files (x86) becomes
                // C:\Program Files (x86) whichever drive Windows is on.
                OptionsModel.FilePathCollection.Add(
                    new FolderPathModel
                    {
                        Directory = "C:\\" + Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFilesX86)
                            .Split('\\').Last()
                    });
                // In a 32-bit process ProgramFiles can also resolve to the (x86) folder, and
                // stripping the suffix gives the plain Program Files entry.
                OptionsModel.FilePathCollection.Add(
                    new FolderPathModel
                    {
                        Directory = "C:\\" + Environment.GetFolderPath(
                            Environment.SpecialFolder.ProgramFiles)
                            .Split('\\').Last().Replace(" (x86)", string.Empty)
                    });
            });
            // GetGamesFolder matches these names case-sensitively.
            GetGamesFolder(["Origin Games", "steamapps", "Origin", "Epic Games", "UbiSoft", "EA Games"]);
            SaveCollection.WriteAllText(MainWindowViewModel.JsonScanLocationsCollection, OptionsModel.FilePathCollection, CurrentMethod.GetCurrentMethod());
            MainWindowViewModel.Instance.ScanActive = false;
            return;
        }

        OptionsModel.FilePathCollection =
            JsonConvert.DeserializeObject<ObservableCollection<FolderPathModel>>(File.ReadAllText(MainWindowViewModel.JsonScanLocationsCollection));
    }
    /// <summary>
    /// Path fragments that mark a hit as noise, compared without regard to case. The backslashes on
    /// both sides mean only whole folder names match.
    /// </summary>
    private static readonly string[] ScanSkipSegments =
    {
    @"\.git\", @"\.nuget\", @"\node_modules\", @"\.vs\", @"\.vscode\",
    @"\packages\", @"\AppData\", @"\$Recycle.Bin\", @"\System Volume Information\",
    @"\Windows\", @"\WindowsApps\", @"\ProgramData\Package Cache\"
};

    /// <summary>
    /// Searches each ready drive that IsDrive accepts, recursively, for folders with exactly the
    /// listed names, and records the parent of each hit, so a hit at D:\Steam\steamapps adds
    /// D:\Steam. Hidden, system, reparse-point and inaccessible folders are skipped.
    /// </summary>
    public static void GetGamesFolder(string[] folderList)
    {
        var opts = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseSensitive,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint
        };

        foreach (var driveInfo in DriveInfo.GetDrives())
        {
            if (!IsDrive(driveInfo) || !driveInfo.IsReady) continue;

            foreach (var name in folderList)
            {
                // The enumerator is advanced by hand so that an exception from one step can be
                // caught without ending the whole search for this name.
                var enumerator = SafeEnumerate(driveInfo.Name, name, opts).GetEnumerator();
                while (true)
                {
                    string match;
                    try
                    {
                        if (!enumerator.MoveNext()) break;
                        match = enumerator.Current;
                    }
                    catch
                    {
                        // Moves on to the next MoveNext attempt for the same name.
                        continue;
                    }

                    // quick heuristic: skip obvious high-noise paths
                    if (ScanSkipSegments.Any(s => match.Contains(s, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    var parent = Path.GetDirectoryName(match);
                    if (string.IsNullOrEmpty(parent)) continue;

                    // If parent already recorded, skip
                    if (OptionsModel.FilePathCollection.Any(x => x.Directory.Contains(parent))) continue;

                    // The list is bound to the UI, so additions made by the background scan go
                    // through the Dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        OptionsModel.FilePathCollection.Add(new FolderPathModel { Directory = parent });
                    });
                }
            }
        }
    }
    /// <summary>
    /// Only errors raised while the enumeration is being created are caught here, and they give an
    /// empty result. Errors during iteration surface in the caller's MoveNext.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(string root, string pattern, EnumerationOptions opts)
    {
        try
        {
            return Directory.EnumerateDirectories(root, pattern, opts);
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Removes the entry and rewrites the JSON file so the change persists.
    /// </summary>
    public static void RemoveFolderPath(FolderPathModel item)
    {
        if (OptionsModel.FilePathCollection != null)
        {
            OptionsModel.FilePathCollection.Remove(item);
            SaveCollection.WriteAllText(MainWindowViewModel.JsonScanLocationsCollection,
                        OptionsModel.FilePathCollection, CurrentMethod.GetCurrentMethod());
        }
    }

    /// <summary>
    /// Reuses one folder dialog kept on OptionsModel. A path is added only when it is one of the
    /// two Program Files folders or sits on a drive IsDrive accepts, and when no entry has exactly
    /// the same text. The list is saved even when nothing was added.
    /// </summary>
    public static void AddFolderPath()
    {
        if (OptionsModel.FolderBrowserDialog == null)
        {
            OptionsModel.FolderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
        }
        OptionsModel.FolderBrowserDialog.ShowNewFolderButton = false;
        OptionsModel.FolderBrowserDialog.ShowDialog();


        if (!string.IsNullOrWhiteSpace(OptionsModel.FolderBrowserDialog.SelectedPath))
        {
            // new DriveInfo takes the root of the chosen path, so D:\Games is judged by drive D.
            if (IsFolder(OptionsModel.FolderBrowserDialog.SelectedPath) ||
                IsDrive(new DriveInfo(OptionsModel.FolderBrowserDialog.SelectedPath)))
            {
                if (!OptionsModel.FilePathCollection.Any(x =>
                        x.Directory.Equals(OptionsModel.FolderBrowserDialog.SelectedPath)))
                {
                    OptionsModel.FilePathCollection.Add(new FolderPathModel
                    {
                        Directory = OptionsModel.FolderBrowserDialog.SelectedPath
                    });
                }
            }
        }
        SaveCollection.WriteAllText(MainWindowViewModel.JsonScanLocationsCollection,
            OptionsModel.FilePathCollection, CurrentMethod.GetCurrentMethod());
    }
    /// <summary>
    /// Accepts every drive type except CD-ROM, removable, network and unknown, so fixed drives and
    /// RAM disks pass. Readiness is not checked here.
    /// </summary>
    public static bool IsDrive(DriveInfo driveInfo)
    {
        if (driveInfo.DriveType == DriveType.CDRom ||
            driveInfo.DriveType == DriveType.Removable ||
            driveInfo.DriveType == DriveType.Network ||
            driveInfo.DriveType == DriveType.Unknown) return false;

        return true;
    }
    /// <summary>
    /// True only for the exact strings that LoadScanLocations seeds, compared case-sensitively.
    /// </summary>
    public static bool IsFolder(string folder)
    {
        if (folder.Equals("C:\\" + Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFilesX86)
                .Split('\\').Last()) ||
            folder.Equals("C:\\" + Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFiles)
                .Split('\\').Last().Replace(" (x86)", string.Empty)))
        {
            return true;
        }
        return false;
    }
    #endregion
    #region User

    /// <summary>
    /// A value under the current user's Run key makes Windows start this executable at sign-in;
    /// RunAtStartup mirrors the change.
    /// </summary>
    public static void AddApplicationToStartup()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                    true))
        {
            key.SetValue("Twitch Switch", Environment.ProcessPath);
        }
        OptionsModel.RunAtStartup = true;
    }

    public static void RemoveApplicationFromStartup()
    {
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run",
                    true))
        {
            // With throwOnMissingValue set to false, removing an entry that does not exist does
            // nothing.
            key.DeleteValue("Twitch Switch", false);
        }
        OptionsModel.RunAtStartup = false;
    }

    /// <summary>
    /// Looks up the hardware address for an IPv4 address through ARP and returns it Base64-encoded,
    /// the form LoadIPAdresse decodes. SendARP's return code is not checked, so the result is
    /// whatever the call left in the zeroed buffer.
    /// </summary>
    [Obsolete]
    public static string GetMac(string ip)
    {
        IPAddress dst = IPAddress.Parse(ip);
        byte[] macAddr = new byte[6];
        int macAddrLen = macAddr.Length;

        SendARP((int)dst.Address, 0, macAddr, ref macAddrLen);

        return Convert.ToBase64String(macAddr);
    }
    /// <summary>
    /// Builds a magic packet for a six-byte MAC and broadcasts it from each usable IPv4 address on
    /// this machine. A null, wrong-length or all-zero MAC sends nothing.
    /// </summary>
    public static void WakeOnLan(byte[] mac)
    {
        if (mac == null || mac.Length != 6) return;
        if (mac.All(b => b == 0)) return; // guard invalid MAC

        // Magic packet: 6 x 0xFF followed by 16 repetitions of the MAC (102 bytes total)
        var packet = new byte[6 + 16 * 6];
        for (int i = 0; i < 6; i++) packet[i] = 0xFF;
        // Copy r lands at offset r*6, so copy 1 fills bytes 6 to 11 and copy 16 fills 96 to 101,
        // the last of the 102.
        for (int rep = 1; rep <= 16; rep++)
            for (int j = 0; j < 6; j++)
                packet[rep * 6 + j] = mac[j];

        int sent = 0;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            // Only interfaces that are up and are neither loopback nor tunnel are used.
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                if (IPAddress.IsLoopback(ua.Address)) continue;

                try
                {
                    // Binding to the interface's own address makes the broadcast leave through
                    // that adapter, so each attached network gets the packet.
                    using (var udp = new UdpClient(new IPEndPoint(ua.Address, 0)))
                    {
                        udp.EnableBroadcast = true;
                        udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 9));
                        // The packet goes to ports 9 and 7, the ports Wake-on-LAN listeners
                        // commonly watch.
                        udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 7));
                    }
                    sent++;
                }
                catch { /* ignore per-interface failures */ }
            }
        }
    }

    /// <summary>
    /// False only when IP is exactly the empty string; the argument is ignored.
    /// </summary>
    public static bool CanWakeExecute(object text)
    {
        return !(OptionsModel.IP == string.Empty);
    }

    /// <summary>
    /// Blocks a new scan while ScanActive is set.
    /// </summary>
    public static bool CanScanGames(object x) =>
        MainWindowViewModel.Instance.ScanActive == false;
    #endregion
    #region Settings

    /// <summary>
    /// Copies the saved user games file to a path the user picks. The copy runs between
    /// Promotion.RemovePromotion and Promotion.AddPromotion(UserGamesCollection). If the copy
    /// throws, AddPromotion is skipped and the error goes to Error.NewError.
    /// </summary>
    public static void ExportJson()
    {
        try
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Save your games to file",
                FileName = "UserGames.json",
                Filter = "JSON File |*.json"
            };

            if (dialog.ShowDialog() == true)
            {
                Twitch_Switch.Promotions.Promotion.RemovePromotion();
                File.Copy(MainWindowViewModel.JsonUserGamesCollection, dialog.FileName, true);
                Twitch_Switch.Promotions.Promotion.AddPromotion(MainPageViewModel.UserGamesCollection);
            }
        }
        catch (Exception ex)
        {
            Error.NewError(nameof(ExportJson), ex);
        }
    }

    /// <summary>
    /// A SaveFileDialog picks the source file. The games list then reloads on a background task, so
    /// this method returns before loading finishes.
    /// </summary>
    public static void ImportJson()
    {
        try
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Title = "Import your games",
                FileName = "UserGames.json",
                Filter = "JSON File |*.json"
            };

            if (dialog.ShowDialog() == true)
            {
                // An existing target is overwritten by the copy itself, so a failed copy leaves it in place.
                File.Copy(dialog.FileName, MainWindowViewModel.JsonUserGamesCollection, true);
                Task.Run(() => { MainPageViewModel.LoadUserGamesCollection(); });
            }
        }
        catch (Exception ex)
        {
            Error.NewError(nameof(ImportJson), ex);
        }
    }

    #endregion
}
