using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the project's programs under Mono, as a user does.</summary>
static class Programs
{
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    static readonly string Root = Path.GetFullPath(Path.Combine(Output.FullName, "../../../.."));

    public static string Updater => Built("001_part", "RayfinUpdater.exe");

    static string Built(string project, string file) => Path.Combine(Root, project, "bin", Output.Parent.Name, "net48", file);

    public static Process Start(string program, string arguments, string folder = null)
    {
        var process = Process.Start(new ProcessStartInfo("mono", $"\"{program}\" {arguments}")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            WorkingDirectory = folder ?? Path.GetTempPath(),
        });
        return process;
    }

    /// <summary>Runs the program to its end with the given lines as input and returns what it printed.</summary>
    public static string Run(string program, string arguments, string folder = null, string input = "")
    {
        using var process = Start(program, arguments, folder);
        process.StandardInput.Write(input + "\n\n");
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync();
        Assert.True(process.WaitForExit(120000), "the program did not end");
        return output.Result;
    }

    public static string TempFolder(params string[] files)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        foreach (var file in files)
            File.WriteAllText(Path.Combine(folder, file), file);
        return folder;
    }
}
