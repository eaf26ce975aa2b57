/*
 * Entry point that passes the command-line arguments unchanged to CameraUpdater.RunUpdater.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Sockets;
using System.Timers;

internal static class Launcher
{
    private static void Main(string[] args)
    {
        CameraUpdater.RunUpdater(args);
    }
}
