// Stand-in for the maker's ADB class: hands each call on to Debian's adb command, with the device at ip:5555.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;

namespace SoldeNiaTools.Extras.Communicators
{
    public static class ADB
    {
        public static bool EstablishConnection(IPAddress ip) =>
            Run($"connect {ip}:5555").Any(line => line.StartsWith("connected to") || line.StartsWith("already connected"));

        /// <summary>The output's lines; one empty line when the command prints nothing.</summary>
        public static List<string> Shell(string command, IPAddress ip) => Run($"-s {ip}:5555 shell {command}");

        public static void Push(FileInfo file, string path, IPAddress ip) => Run($"-s {ip}:5555 push \"{file.FullName}\" {path}", true);

        public static void Reboot(string mode, IPAddress ip) => Run($"-s {ip}:5555 reboot {mode}", true);

        public static void OpenTcpPort(int port, IPAddress ip) => Run($"-s {ip}:5555 tcpip {port}");

        static List<string> Run(string arguments, bool check = false)
        {
            using var adb = Process.Start(new ProcessStartInfo("adb", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            var output = adb.StandardOutput.ReadToEnd();
            var error = adb.StandardError.ReadToEnd();
            adb.WaitForExit();
            if (check && adb.ExitCode != 0)
                throw new IOException($"adb {arguments}: {error.Trim()}");
            return output.Split('\n').ToList();
        }
    }
}
