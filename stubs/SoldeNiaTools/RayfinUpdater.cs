// Stand-in for the maker's updater: puts each package on the camera through ADB and tells the camera to apply it.
using System;
using System.IO;
using System.Net;
using SoldeNiaTools.Extras.Communicators;

namespace SoldeNiaTools.Extras.Updaters
{
    public static class RayfinUpdater
    {
        public const string OtaPath = "/cache/update.ota";
        public const string FirmwareFolder = "/data/firmware/";
        public const string AppFolder = "/data/local/tmp/";

        /// <summary>Pushes the package to <see cref="OtaPath"/>, reboots into recovery to apply it, then calls back.</summary>
        public static void UpdateRayfin(IPAddress ip, Action callback, FileInfo ota)
        {
            Connect(ip);
            ADB.Push(ota, OtaPath, ip);
            ADB.Reboot("recovery", ip);
            callback();
        }

        /// <summary>Pushes the firmware into <see cref="FirmwareFolder"/>, where the camera flashes it at the reboot.</summary>
        public static void UpdateRayfinFirmware(IPAddress ip, FileInfo firmware)
        {
            Connect(ip);
            ADB.Push(firmware, FirmwareFolder + firmware.Name, ip);
            ADB.Reboot(string.Empty, ip);
        }

        /// <summary>Pushes the application and installs it with pm (adb install takes only .apk names); reboots when asked.</summary>
        public static void UpdateRayfinApp(IPAddress ip, FileInfo app, bool reboot)
        {
            Connect(ip);
            ADB.Push(app, AppFolder + app.Name, ip);
            ADB.Shell($"pm install -r {AppFolder}{app.Name}", ip);
            if (reboot)
                ADB.Reboot(string.Empty, ip);
        }

        /// <summary>Installs every .acf and .app package in the folder, then reboots when asked.</summary>
        public static void UpdateRayfinDir(IPAddress ip, DirectoryInfo folder, bool reboot)
        {
            Connect(ip);
            foreach (var file in folder.GetFiles())
            {
                if (file.Extension.Equals(".acf", StringComparison.InvariantCultureIgnoreCase))
                    ADB.Push(file, FirmwareFolder + file.Name, ip);
                else if (file.Extension.Equals(".app", StringComparison.InvariantCultureIgnoreCase))
                    UpdateRayfinApp(ip, file, false);
            }
            if (reboot)
                ADB.Reboot(string.Empty, ip);
        }

        static void Connect(IPAddress ip)
        {
            if (!ADB.EstablishConnection(ip))
                throw new IOException($"No ADB connection with the camera at {ip}.");
        }
    }
}
