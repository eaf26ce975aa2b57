using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the project's programs under Mono, as a user does.</summary>
static class Programs
{
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    /// <summary>
    /// Four levels up from bin/&lt;configuration&gt;/&lt;framework&gt; of the test project.
    /// </summary>
    static readonly string Root = Path.GetFullPath(Path.Combine(Output.FullName, "../../../.."));

    public static string Updater => Built("RayfinUpdater", "RayfinUpdater.exe");
    public static string Camera => Built("stubs/Camera", "Camera.exe");

    /// <summary>
    /// The programs are taken from the same configuration folder as the tests, built for net48.
    /// </summary>
    static string Built(string project, string file) => Path.Combine(Root, project, "bin", Output.Parent.Name, "net48", file);

    public static Process Start(string program, string arguments, string folder = null)
    {
        var start = new ProcessStartInfo("mono", $"\"{program}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = folder ?? Path.GetTempPath(),
        };
        // The scan covers only this machine, so only the local camera program can be found.
        start.EnvironmentVariables["RAYFIN_SCAN_RANGE"] = "127.0.0.1/32";
        return Process.Start(start);
    }

    /// <summary>Runs the program to its end with the given lines as input and returns what it printed.</summary>
    public static string Run(string program, string arguments, string folder = null, string input = "")
    {
        using var process = Start(program, arguments, folder);
        // The extra blank lines answer closing prompts such as "Press any key". Closing the input
        // makes any further read end.
        process.StandardInput.Write(input + "\n\n");
        process.StandardInput.Close();
        // Reading starts before waiting, so a full output pipe cannot keep the program from
        // ending.
        var output = process.StandardOutput.ReadToEndAsync();
        // Gives the program two minutes.
        Assert.True(process.WaitForExit(120000), "the program did not end");
        return output.Result;
    }

    public static string TempFolder(params string[] files)
    {
        // A fresh folder for each call keeps runs apart. Each file's content is its own name.
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file), file);
        return folder;
    }
}

/// <summary>The camera stand-in, started for one test and stopped with the adb server that knew it.</summary>
public sealed class CameraStandIn : IDisposable
{
    readonly Process process;
    readonly StringBuilder log = new StringBuilder();

    public CameraStandIn(string data = null)
    {
        process = Programs.Start(Programs.Camera, data == null ? string.Empty : $"\"{data}\"");
        process.OutputDataReceived += (sender, e) => { lock (log) log.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // Waits up to 100 × 100 ms for "listening", then goes on regardless.
        for (var tries = 0; !Log.Contains("listening") && tries < 100; tries++)
            Thread.Sleep(100);
    }

    public string Log
    {
        // Output lines are appended on another thread, so reads take the same lock.
        get { lock (log) return log.ToString(); }
    }

    public void Dispose()
    {
        process.Kill();
        process.WaitForExit();
        // Stopping the adb server keeps the next test from meeting a server that knew this camera.
        Process.Start("adb", "kill-server").WaitForExit();
    }
}
