using Xunit;

public class UpdaterTests
{
    [Theory]
    [InlineData("", "(FIle Name).\nNo files/directories sent to the program.")]
    [InlineData("missing.ota", "There was an error with the file data. File/Directory does not exist.")]
    [InlineData("127.0.0.1 package.zzz", "Invalid file extension: .zzz")]
    [InlineData("127.0.0.1 package.ota", "CANNOT ESTABLISH CONNECTION WITH THE CAMERA AT IP: 127.0.0.1.")]
    public void StopsWithItsMessage(string arguments, string message)
    {
        // Both packages exist, so a missing file and a failed connection give different messages.
        var output = Programs.Run(Programs.Updater, arguments, Programs.TempFolder("package.zzz", "package.ota"));

        Assert.Contains(message, output);
        // Every stop ends with the same closing prompt.
        Assert.EndsWith("Process completed. Press any key to exit...\n", output);
    }
}
