using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>Each kind of update that the updater does, against the camera stand-in.</summary>
public class CameraUpdateTests
{
    /// <summary>
    /// Writes a zip package holding one entry with the given text, so each test controls what the
    /// package declares.
    /// </summary>
    static string Package(string folder, string acb)
    {
        var path = Path.Combine(folder, "update.ota");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var entry = new StreamWriter(archive.CreateEntry("sytem.acb").Open()))
            entry.Write(acb);
        return path;
    }

    [Fact]
    public void FindsTheCameraAndUpdatesTheChosenOne()
    {
        using var camera = new CameraStandIn();
        // The input "1" picks the first row of the table that the updater prints.
        var output = Programs.Run(Programs.Updater, "firmware.acf", Programs.TempFolder("firmware.acf"), "1");

        // The padding may vary, but the camera has to be listed exactly once.
        Assert.Single(Regex.Matches(output, @"\|\s+1\s+\|\s+Rayfin-01\s+\|\s+127\.0\.0\.1\s+\|"));
        Assert.Contains("|         2         |                   |   Manual Entry    |", output);
        Assert.Contains("mdns: _rayfin._tcp.local asked", camera.Log);
        Assert.Contains("stored /data/firmware/firmware.acf", camera.Log);
        // Rebooting must be the last thing the camera is told.
        Assert.EndsWith("adb: reboot:\n", camera.Log);
    }

    [Theory]
    [InlineData("2\n127.0.0.1", "stored /data/firmware/firmware.acf")]
    [InlineData("3", "The ID that was entered does not correspond to any of the options above. Please select a number from 1 to 2.")]
    [InlineData("one", "The input was not numeric. Please try again.")]
    [InlineData("2\n127.0.0.300", "Invalid IP address entered. Press any key to close.")]
    public void TakesTheManualEntryOrSaysWhatIsWrong(string input, string expected)
    {
        using var camera = new CameraStandIn();
        var output = Programs.Run(Programs.Updater, "firmware.acf", Programs.TempFolder("firmware.acf"), input);

        // A message may come from the updater or from the camera, so both are searched together.
        Assert.Contains(expected, output + camera.Log);
        // Only the manual entry with a valid address reaches the camera. Every other input must
        // leave nothing stored.
        Assert.Equal(input.StartsWith("2\n127.0.0.1"), camera.Log.Contains("stored"));
    }

    [Fact]
    public void InstallsAnOtaPackageWithoutVersionOnACameraWithoutOne()
    {
        using var camera = new CameraStandIn();
        var folder = Programs.TempFolder();
        // "{}" declares no version, and the camera started without data reports none either.
        var output = Programs.Run(Programs.Updater, "127.0.0.1 " + Package(folder, "{}"), folder);

        Assert.Contains("The update was sent to the Rayfin at IP: 127.0.0.1.", output);
        Assert.Contains("stored /cache/update.ota", camera.Log);
        Assert.Contains("adb: reboot:recovery", camera.Log);
    }

    [Theory]
    [InlineData("2.1.0", true)]
    [InlineData("2.2.0", false)]
    public void InstallsAnOtaPackageOnlyForTheVersionTheCameraReports(string version, bool installed)
    {
        var folder = Programs.TempFolder();
        var data = Path.Combine(folder, "camera.json");
        // The camera reports 2.1.0 both as a property and in the diagnostic file.
        File.WriteAllText(data, "{'Name':'Rayfin-02','Properties':{'hipp.ota.version':'2.1.0'},'Files':{'/proc/diaginfo/sys/diagcamver':'2.1.0\\n'}}");
        using var camera = new CameraStandIn(data);
        var output = Programs.Run(Programs.Updater, "127.0.0.1 " + Package(folder, $"version \"{version}\""), folder);

        // A package matching the camera's 2.1.0 is stored. For 2.2.0 the message is printed and
        // nothing is stored.
        Assert.Equal(!installed, output.Contains($"Rayfin is on FW Version: 2.1.0, and the OTA FW Version is {version}, you cannot downgrade"));
        Assert.Equal(installed, camera.Log.Contains("stored /cache/update.ota"));
    }

    [Fact]
    public void InstallsAnApplicationAndReboots()
    {
        using var camera = new CameraStandIn();
        Programs.Run(Programs.Updater, "127.0.0.1 viewer.app", Programs.TempFolder("viewer.app"));

        Assert.Contains("installed /data/local/tmp/viewer.app as /data/app/viewer.app", camera.Log);
        // AppendLine may end log lines with "\r\n", so "\r" is dropped before the end is compared.
        Assert.EndsWith("adb: reboot:\n", camera.Log.Replace("\r", ""));
    }

    [Fact]
    public void InstallsEveryPackageInAFolder()
    {
        using var camera = new CameraStandIn();
        // notes.txt has no package extension, so it must be skipped while the other two are sent.
        var folder = Programs.TempFolder("firmware.acf", "viewer.app", "notes.txt");
        Programs.Run(Programs.Updater, "127.0.0.1 " + folder);

        Assert.Contains("stored /data/firmware/firmware.acf", camera.Log);
        Assert.Contains("installed /data/local/tmp/viewer.app", camera.Log);
        Assert.DoesNotContain("notes.txt", camera.Log);
        Assert.Contains("adb: reboot:", camera.Log);
    }
}
