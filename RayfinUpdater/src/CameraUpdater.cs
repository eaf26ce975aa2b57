/*
 * Updates a Rayfin camera from the command line. The arguments give an optional target IP plus
 * files or folders, and each one is sent to the camera in argument order. Without an IP argument,
 * FindRayfin searches the network while a one-shot 30-second timer and a console spinner run
 * alongside it, all sharing the static stopSearch flag. The cameras it finds fill cameraInfos,
 * which PrintCameraTable shows for the user to pick from. Each package then goes to an updater
 * routine chosen by its extension, and .ota packages are first checked against the camera's
 * version over ADB. Each stop the code chooses goes through ExitProgram, which waits for a key and
 * ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Extras = SoldeNiaTools.Extras;
using Networking = SoldeNiaTools.Networking;
using SoldeNiaTools.Models;
using System.Threading;
using System.Threading.Tasks;
using Zeroconf = SoldeNiaTools.Zeroconf;
using System.Timers;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Communicators = SoldeNiaTools.Extras.Communicators;

internal sealed partial class CameraUpdater
{
    /// <summary>
    /// Imported from user32 so RunUpdater can change how the console window is shown.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "ShowWindow")]
    public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    /// <summary>
    /// Target given as a command-line argument; when several IPs are passed, the last one wins.
    /// Null means the network is searched instead.
    /// </summary>
    private static IPAddress selectedIPaddress = null;
    /// <summary>
    /// Address actually updated: selectedIPaddress, a table pick or a typed address. UpdateCallback
    /// also prints it.
    /// </summary>
    private static IPAddress selectedCameraAddress = null;
    /// <summary>
    /// Filled by FindRayfin, first from mDNS results and then from the scanner; each list position
    /// is the table ID minus one.
    /// </summary>
    private static List<CameraInfo> cameraInfos = new List<CameraInfo>();
    /// <summary>
    /// Set by Timer_Elapsed or by FindRayfin itself; it ends both the browse loop and the spinner
    /// task, which run on different threads.
    /// </summary>
    private static bool stopSearch = false;
    /// <summary>
    /// True once either search found something; it decides between the selection table and a typed
    /// address.
    /// </summary>
    private static bool camerasAvailable = false;
    /// <summary>
    /// Width that WriteSeparator draws and that WriteTableRow divides among the columns.
    /// </summary>
    private static int consoleLineLength = 60;
    /// <summary>
    /// Single 30-second search limit; RunUpdater sets AutoReset false so it fires once.
    /// </summary>
    private static System.Timers.Timer timer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds);

    /// <summary>
    /// Called by the .ota install once the package is on the camera and the camera was told to apply it.
    /// </summary>
    private static void UpdateCallback()
    {
        Console.WriteLine($"The update was sent to the Rayfin at IP: {selectedCameraAddress}. The camera restarts to apply it.");
    }

    /// <summary>
    /// Steps run in a fixed order: sort the arguments, choose a camera, then send each package.
    /// ExitProgram never returns because it calls Environment.Exit, so each error branch below ends
    /// the process right there.
    /// </summary>
    internal static void RunUpdater(string[] args)
    {
        Console.WriteLine("Rayfin Updater version " + FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetEntryAssembly().Location).FileVersion.ToLower());
        List<FileSystemInfo> fileSystems = new List<FileSystemInfo>();

        // With no arguments there is nothing to send, so only the help text is shown.
        if (args.Length < 1)
        {
            Console.WriteLine(StringResources.GetUpdateRayfinHelpCommands());
            Console.WriteLine("No files/directories sent to the program.");
            ExitProgram();
        }

        foreach (string arg in args)
        {
            // Each argument is tried as an IP first, then as an existing folder, and otherwise
            // treated as a file path.
            if (IPAddress.TryParse(arg, out IPAddress arg_IP))
                selectedIPaddress = arg_IP;
            else if (Directory.Exists(arg))
            {
                DirectoryInfo fileSystem = new DirectoryInfo(arg);
                fileSystems.Add(fileSystem);
            }
            else
            {
                // A missing file stops the whole run before any camera is contacted, even if
                // earlier arguments were valid.
                try
                {
                    Console.WriteLine("File selected: " + arg);
                    FileInfo fileSystem = new FileInfo(arg);
                    if (!fileSystem.Exists)
                        throw new InvalidDataException("File/Directory does not exist.");
                    fileSystems.Add(fileSystem);
                }
                catch (InvalidDataException ex)
                {
                    Console.WriteLine("There was an error with the file data. " + ex.Message);
                    ExitProgram();
                }
            }
        }


        IntPtr consoleHandle = Process.GetCurrentProcess().MainWindowHandle;
        // 3 is the Win32 show command for a maximized window.
        ShowWindow(consoleHandle, 3);

        // Registered before the timer is started so the 30-second elapse reaches Timer_Elapsed.
        timer.AutoReset = false;
        timer.Elapsed += Timer_Elapsed;

        Console.WriteLine("Automatically searching for Rayfin Cameras...");
        // An IP argument skips the search entirely.
        if (selectedIPaddress == null)
        {
            Console.WriteLine("Searching for Rayfin Cameras for 30 seconds...");
            timer.Start();
            // Blocks until the search ends; cameraInfos and camerasAvailable then hold its result.
            FindRayfin();
            if (camerasAvailable)
            {
                Console.WriteLine();
                PrintCameraTable();
                Console.WriteLine();
                Console.WriteLine($"Selected the Rayfin with the ID: {cameraInfos.Count + 1}  to update.");
                // IDs 1 to Count pick a listed camera and Count+1 is manual entry. For example,
                // with 2 cameras, 1 and 2 pick them, 3 asks for an IP, and any other number exits.
                if (int.TryParse(Console.ReadLine(), out int optionSelected))
                {
                    if (optionSelected > 0 && optionSelected <= cameraInfos.Count)
                    {
                        // Reads the camera's "Address" entry as text and parses it into the target
                        // IP.
                        if (IPAddress.TryParse(((Dictionary<string, string>)cameraInfos[optionSelected - 1].TCPAddress)["Address"], out IPAddress cameraAddress))
                            selectedCameraAddress = cameraAddress;
                        else
                        {
                            Console.WriteLine("Invalid address selected. Press any key to close.");
                            ExitProgram();
                        }
                    }
                    else if (optionSelected == cameraInfos.Count + 1)
                    {
                        Console.WriteLine("Enter the IP address of the camera:");
                        try
                        {
                            selectedCameraAddress = IPAddress.Parse(Console.ReadLine());
                        }
                        catch (Exception)
                        {
                            Console.WriteLine("Invalid IP address entered. Press any key to close.");
                            ExitProgram();
                        }
                    }
                    else
                    {
                        Console.WriteLine($"The ID that was entered does not correspond to any of the options above. Please select a number from 1 to {cameraInfos.Count + 1}.");
                        ExitProgram();
                    }
                }
                else
                {
                    Console.WriteLine("The input was not numeric. Please try again.");
                    ExitProgram();
                }
            }
            else
            {
                Thread.Sleep(1500);
                Console.WriteLine("No Rayfin Cameras detected.");
                Console.WriteLine("Please enter the IP address of the camera:");
                try
                {
                    selectedCameraAddress = IPAddress.Parse(Console.ReadLine());
                }
                catch (Exception)
                {
                    Console.WriteLine("Invalid IP address entered. Press any key to close.");
                    ExitProgram();
                }
            }
        }
        else
        {
            selectedCameraAddress = selectedIPaddress;
            Console.WriteLine($"Rayfin at IP: {selectedCameraAddress}.");
        }

        // Packages are sent in argument order, all to the same camera.
        foreach (FileSystemInfo fileSystem in fileSystems)
        {
            if (fileSystem != null)
            {
                // FileSystemInfo does not override Equals, so this is a reference check that is
                // true only for the final list entry. Folder and .app updates reboot the camera
                // only when it is true, so earlier packages are installed before a single restart.
                bool isLastFile = fileSystem.Equals(fileSystems.Last());
                // Set just before the .ota install starts; errors thrown after that point are not
                // printed by the catch below.
                bool isOtaPack = false;
                try
                {
                    // Folders go through UpdateRayfinDir; every other entry is a file and is
                    // routed by its extension, ignoring case.
                    if (fileSystem.GetType() == typeof(DirectoryInfo) && fileSystem.Exists)
                        Extras.Updaters.RayfinUpdater.UpdateRayfinDir(selectedCameraAddress, (DirectoryInfo)fileSystem, isLastFile);
                    else if (((FileInfo)fileSystem).Extension.Equals(".ota", StringComparison.InvariantCultureIgnoreCase))
                    {
                        //First check the version
                        if (Communicators.ADB.EstablishConnection(selectedCameraAddress))
                        {
                            // An empty hipp.ota.version property ends the run, so .ota packages
                            // are only applied to a camera that reports one.
                            if (string.IsNullOrEmpty(Communicators.ADB.Shell("getprop hipp.ota.version", selectedCameraAddress).First().TrimEnd()))
                            {
                                Console.WriteLine("Rayfin has an invalid version, use a .acf file to downgrade.");
                                ExitProgram();
                            }
                            //Get the version that is being replaced and the version in the OTA file.
                            string curVersion = Communicators.ADB.Shell("cat /proc/diaginfo/sys/diagcamver", selectedCameraAddress)?.First()?.TrimEnd();
                            // An empty or missing reply becomes "No Version", which the next step
                            // turns into "None".
                            if (string.IsNullOrEmpty(curVersion))
                                curVersion = "No Version";
                            // A camera with no diagcamver is expected to take a package with no
                            // version string in it; otherwise the two versions must match.
                            string cameraOtaVersion = curVersion == "No Version" ? "None" : curVersion;
                            string packageOtaVersion = null;
                            // Opens the package as a zip archive to read the version it carries.
                            using (ZipArchive archive = ZipFile.Open(((FileInfo)fileSystem).FullName, ZipArchiveMode.Read))
                            {
                                foreach (ZipArchiveEntry entry in archive.Entries)
                                {
                                    if (entry.Name == "sytem.acb")
                                    {
                                        using var reader = new StreamReader(entry.Open());
                                        string entryText = reader.ReadToEnd();
                                        // The first quoted run of three or more digits and dots is
                                        // taken as the package version. For example, text holding
                                        // "2.4.1" yields 2.4.1, while "12" is too short to match.
                                        Match versionMatch = Regex.Match(entryText, "\"([0-9\\.]{3,})\"");
                                        if (versionMatch.Success)
                                        {
                                            packageOtaVersion = versionMatch.Groups[1].Value;
                                            // Stops at the first matching entry; without a match,
                                            // the search goes on through the remaining entries.
                                            break;
                                        }
                                    }
                                }
                            }
                            if (string.IsNullOrEmpty(packageOtaVersion)) { packageOtaVersion = "None"; }
                            // The install continues only when both strings are equal. For example,
                            // camera 2.4.1 with package 2.4.1 proceeds, while package 2.5.0 ends
                            // the run.
                            if (cameraOtaVersion != packageOtaVersion)
                            {
                                Console.WriteLine($"Rayfin is on FW Version: {cameraOtaVersion}, and the OTA FW Version is {packageOtaVersion}, you cannot downgrade using a .ota file, use a .acf file.  Press any key to continue...");
                                ExitProgram();
                            }
                        }
                        else
                        {
                            Console.WriteLine($"CANNOT ESTABLISH CONNECTION WITH THE CAMERA AT IP: {selectedCameraAddress}.\nPress any key to exit...");
                            ExitProgram();
                        }
                        isOtaPack = true;
                        // Pushes the package, reboots the camera into recovery, then calls
                        // UpdateCallback to report it.
                        Extras.Updaters.RayfinUpdater.UpdateRayfin(selectedCameraAddress, UpdateCallback, (FileInfo)fileSystem);
                    }
                    else if (((FileInfo)fileSystem).Extension.Equals(".acf", StringComparison.InvariantCultureIgnoreCase))
                        Extras.Updaters.RayfinUpdater.UpdateRayfinFirmware(selectedCameraAddress, (FileInfo)fileSystem);
                    else if (((FileInfo)fileSystem).Extension.Equals(".app", StringComparison.InvariantCultureIgnoreCase))
                        Extras.Updaters.RayfinUpdater.UpdateRayfinApp(selectedCameraAddress, (FileInfo)fileSystem, isLastFile);
                    else
                    {
                        Console.WriteLine($"Invalid file extension: {((FileInfo)fileSystem).Extension}");
                        // Thrown so the catch below handles it like other failures; the message is
                        // printed twice and the loop moves on to the next package.
                        throw new InvalidDataException($"Invalid file extension: {((FileInfo)fileSystem).Extension}");
                    }

                }
                catch (Exception ex)
                {
                    // The catch is per package, so one failing package does not stop the rest.
                    if (!isOtaPack)
                        Console.WriteLine($"An error occured while attempting to update the Rayfin. \nError: {ex.Message}");
                }
            }
        }
        // Reached after all packages, including when some of them failed.
        ExitProgram();
    }
    private static void WriteSeparator()
    {
        Console.WriteLine(new string('-', consoleLineLength));
    }
    private static void WriteTableRow(string[] columns)
    {
        // Columns share the line width minus one border each. With 3 columns this is (60 - 3) / 3
        // = 19 characters, giving a row of 1 + 3 × 20 = 61 characters.
        int columnLength = (consoleLineLength - columns.Length) / columns.Length;
        string row = "|";
        foreach (string column in columns)
            row += PrettyPad(column, columnLength) + "|";
        Console.WriteLine(row);
    }
    private static string PrettyPad(string text, int columnLength)
    {
        // Over-long text is cut to columnLength-3 chars plus "..."; e.g. a 25-char name in a
        // 19-wide column keeps 16 chars.
        text = text.Length > columnLength ? text.Substring(0, (columnLength - 3)) + "..." : text;
        // Empty text, such as the blank identifier of the manual-entry row, becomes a full-width
        // blank column.
        if (string.IsNullOrEmpty(text))
            return new string(' ', columnLength);
        // Centers the text, with any odd space on the right. For example, "ID" in 19 columns gives
        // paddingNeeded 19 - 17/2 = 11, so 9 spaces follow it and PadLeft adds 8 before it.
        var paddingNeeded = columnLength - (columnLength - text.Length) / 2;
        return text.PadRight(paddingNeeded).PadLeft(columnLength);
    }
    private static void PrintCameraTable()
    {
        Console.ForegroundColor = ConsoleColor.Green;
        WriteSeparator();
        WriteTableRow(new string[] { "ID", "Identifer", "Address" });
        WriteSeparator();
        for (int i = 0; i < cameraInfos.Count; i++)
        {
            // Row numbers start at 1 so they match the IDs RunUpdater accepts.
            WriteTableRow(new string[] { (i + 1).ToString(), cameraInfos[i].PreferredName, ((Dictionary<string, string>)cameraInfos[i].TCPAddress)["Address"] });
        }

        WriteSeparator();
        // Extra row whose ID, Count+1, selects typing an address by hand.
        WriteTableRow(new string[] { (cameraInfos.Count + 1).ToString(), string.Empty, "Manual Entry" });
        WriteSeparator();
        // Restores white text after the green table.
        Console.ForegroundColor = ConsoleColor.White;
    }
    private static void ExitProgram()
    {
        Console.WriteLine("Process completed. Press any key to exit...");
        Console.ReadKey();
        // Exit code is 0 on every path, whether the run succeeded or failed.
        Environment.Exit(0);
    }
    /// <summary>
    /// Runs the blocking mDNS browse on the thread pool, then keeps each result that is not already
    /// listed, has a TCP address and accepts a TCP connection on port 8888.
    /// </summary>
    private static async Task<IEnumerable<CameraInfo>> BrowseMdnsAsync()
    {
        List<CameraInfo> cameraConnections = new List<CameraInfo>();
        var browser = new Zeroconf.OnoBrowser();
        foreach (CameraInfo cameraInfo in await Task.Run(() => browser.Browse()))
        {
            var client = new SoldeNiaTools.Communicators.SubCTCPClient();
            if (!cameraConnections.Contains(cameraInfo) && cameraInfo.TCPAddress != null && await client.ConnectAsync(new EthernetAddress(cameraInfo.TCPAddress.Address, 8888, string.Empty)))
            {
                cameraConnections.Add(cameraInfo);
            }
        }
        return cameraConnections;
    }
    private static void Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        // Fires once after 30 seconds on a thread-pool thread. Setting stopSearch ends the browse
        // loop after its current pass and stops the spinner.
        timer.Stop();
        stopSearch = true;
    }
    private static void FindRayfin()
    {
        // Spinner runs in the background until stopSearch is set, redrawing one line with carriage
        // returns every 300 ms.
        _ = Task.Run(async () =>
        {
            int interval = 300;
            while (!stopSearch)
            {

                Console.Write("\rSearching For Cameras. This will take at least 30 seconds. < " + new string(' ', 31));
                Console.Write("\rSearching For Cameras. This will take at least 30 seconds. <*" + new string(' ', 30) + " >");
                await Task.Delay(interval);
                Console.Write("\rSearching For Cameras. This will take at least 30 seconds. <*" + new string('*', 1) + new string(' ', 29) + ">");
                await Task.Delay(interval);
                Console.Write("\rSearching For Cameras. This will take at least 30 seconds. <*" + new string('*', 2) + new string(' ', 28) + ">");
                await Task.Delay(interval);
                Console.Write("\rSearching For Cameras. This will take at least 30 seconds. <*" + new string('*', 3) + new string(' ', 27) + ">");
                await Task.Delay(interval);
            }
        });

        // Browses repeatedly, 250 ms apart, until at least one camera is found or the timer sets
        // stopSearch. A found camera ends the search before the 30 seconds are up.
        while (cameraInfos.Count < 1 && !stopSearch)
        {
            if (!stopSearch)
            {
                // .Result blocks this thread until one browse pass finishes, so a pass already
                // running when the timer fires still completes.
                cameraInfos.AddRange(BrowseMdnsAsync().Result);
                if (cameraInfos.Count > 0)
                    camerasAvailable = true;
            }
            Thread.Sleep(250);
        }
        // Stopping here covers the early exit on a found camera: the timer no longer fires and the
        // spinner ends.
        timer.Stop();
        stopSearch = true;
        // Second search whose addresses are merged into cameraInfos; any hit also makes
        // camerasAvailable true.
        List<IPAddress> detectedCameraAddresses = Networking.RayfinScanner.GetRayfins().Result;
        if (detectedCameraAddresses.Count > 0)
            camerasAvailable = true;
        foreach (CameraInfo caminfo in cameraInfos)
        {
            if (detectedCameraAddresses.Contains(caminfo.TCPAddress.Address))
            {
                detectedCameraAddresses.Remove(caminfo.TCPAddress.Address);
            }
        }

        // Remaining addresses become placeholder entries named "Unknown Device" on port 8888,
        // appended after the mDNS cameras.
        foreach (IPAddress address in detectedCameraAddresses)
        {
            CameraInfo cinfo = new CameraInfo();
            cinfo.Name = "Unknown Device";
            cinfo.TCPAddress = new EthernetAddress(address, 8888, string.Empty);
            cinfo.CameraType = SoldeNiaTools.Enums.CameraType.Rayfin;
            cameraInfos.Add(cinfo);
        }

        // The spinner checks stopSearch only once per 1.2-second cycle of four 300 ms delays.
        // After this 1.5-second wait it has stopped writing, so the newline is not overwritten.
        Thread.Sleep(1500);
        Console.Write('\n');
    }
}
