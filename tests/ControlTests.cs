using System.Linq;
using SoldeNia.Core.Models;
using SoldeNiaRayfinControl.Models;
using SoldeNiaTools.Communicators;
using SoldeNiaTools.Enums;
using Xunit;

/// <summary>The camera controller and the link selection, against the camera stand-in.</summary>
public class ControlTests : IClassFixture<CameraLink>
{
    /// <summary>
    /// One CameraLink is shared by every test in this class, while the constructor runs again for
    /// each test.
    /// </summary>
    readonly CameraLink services;
    readonly SubCTCPClient link;
    readonly CameraController camera;

    public ControlTests(CameraLink services)
    {
        this.services = services;
        services.Mark();
        link = CameraLink.Connect();
        camera = new CameraController(link, services, "Rayfin", null, services, services, new FeatureToggler());
    }

    /// <summary>
    /// Each name, with an optional value after a space, goes through SendCmd. Answers arrive later,
    /// so callers wait with Eventually.
    /// </summary>
    void Ask(params string[] names)
    {
        foreach (var name in names)
            camera.SendCmd.Execute(name);
    }

    [Fact]
    public void CameraDataReachesPropertiesThroughTheirConverters()
    {
        Ask("MinShutter", "MaxShutter", "ShutterSpeed", "Preset", "LensType");

        CameraLink.Eventually(() => camera.ShutterSpeed != null && camera.LensType == LensType.Wide);
        Assert.Equal(125, camera.ShutterSpeed.Denominator);
        Assert.Equal(VideoFormat.HD1080, camera.Preset);
        // State keeps the raw text the camera sent, while ShutterSpeed holds it converted: 8000000
        // becomes 1/125.
        Assert.Equal("8000000", camera.State["ShutterSpeed"]);
    }

    [Fact]
    public void DisconnectResetsTheCameraState()
    {
        Ask("AppVersion", "IsRecording True");
        CameraLink.Eventually(() => camera.AppVersion == "2.1.0" && camera.IsRecording == true);

        link.Disconnect();

        // Disconnecting returns values to empty and false instead of keeping the last answers.
        CameraLink.Eventually(() => camera.AppVersion == string.Empty && camera.IsRecording == false);
    }

    [Fact]
    public void EachCommandReachesTheCamera()
    {
        Ask("ISO 200", "ISOValues", "MinShutter", "MaxShutter", "ShutterSpeed 8000000", "IsRecording False", "IsBursting False");
        // Up and down commands step from the current values, for example ISO 200 up to 400, so
        // these must be known first.
        CameraLink.Eventually(() => camera.ISO == 200 && camera.ISOValues.Count == 5 && camera.ShutterSpeed?.Denominator == 125 && camera.IsBursting == false);
        // These values are set locally so that the update commands send them.
        camera.SDIsEnabled = true;
        camera.ExposureValue = -2;
        camera.ZoomLevel = 4;
        var commands = new (System.Action, string)[]
        {
            (() => camera.ISOUpCmd.Execute(null), "ISO 400"),
            (() => camera.ISODownCmd.Execute(null), "ISO 200"),
            (() => camera.UpdateIsoCmd.Execute(null), "ISO 200"),
            (() => camera.ShutterUpCmd.Execute(null), "ShutterSpeed 4000000"),
            (() => camera.ShutterDownCmd.Execute(null), "ShutterSpeed 8000000"),
            (() => camera.ShutterSpeedCmd.Execute(null), "ShutterSpeed 8000000"),
            (() => camera.SetExposureCmd.Execute(true), "IsAutoExposure True"),
            (() => camera.UpdateExposureValueCmd.Execute(null), "ExposureValue -2"),
            (() => camera.RecordToggleCmd.Execute(null), "IsRecording True"),
            (() => camera.ToggleBurstStillCmd.Execute(null), "IsBursting True"),
            (() => camera.ZoomCmd.Execute(null), "ZoomLevel 4"),
        };
        foreach (var (command, line) in commands)
        {
            // Only log written after this point counts, because "ISO 200" and "ShutterSpeed
            // 8000000" are each sent more than once.
            var start = services.Camera.Log.Length;
            var words = line.Split(' ');
            command();
            CameraLink.Eventually(() => services.Camera.Log.Substring(start).Contains($"control: {line}\n"));
            // The next command steps from the value that the camera's answer sets.
            CameraLink.Eventually(() => { lock (services) return camera.State.TryGetValue(words[0], out var held) && held == words[1]; });
        }
        // The toggles started from false, so each must now be true.
        CameraLink.Eventually(() => camera.IsRecording == true && camera.IsBursting == true && camera.IsAutoExposure == true);
    }

    [Fact]
    public void ShutterListFollowsTheLimitsAndSpeedsSnapToIt()
    {
        camera.ShutterSpeed = new Fraction(1, 100);
        // With no limits known the list is empty, so any speed that is set becomes null.
        Assert.Null(camera.ShutterSpeed);

        camera.MinShutter = 125000;
        camera.MaxShutter = 33333333;
        // In the unit where 8000000 is 1/125, 125000 is 1/8000 and 33333333 is 1/30, which bounds
        // the list.
        Assert.Equal(new[] { 30, 60, 125, 250, 500, 1000, 2000, 4000, 8000 }, camera.ShutterSpeeds.Select(s => s.Denominator));

        camera.ShutterSpeed = new Fraction(1, 100);
        // A speed that is not listed snaps to a listed one: 1/100 gives 1/125, and 1/3000 gives
        // 1/2000.
        Assert.Equal(125, camera.ShutterSpeed.Denominator);
        camera.ShutterSpeed = new Fraction(1, 3000);
        Assert.Equal(2000, camera.ShutterSpeed.Denominator);
    }

    [Fact]
    public void RecordingAndStillsFollowTheFormatAndBurst()
    {
        camera.ZoomLevel = 12;
        // Zoom is held between 1 and 10.
        Assert.Equal(10, camera.ZoomLevel);
        camera.ZoomLevel = 0.5;
        Assert.Equal(1, camera.ZoomLevel);

        camera.IsBursting = null;
        camera.Preset = VideoFormat.UHD4K;
        Assert.True(camera.Is4K);
        // In 4K, recording needs the burst state known and off. In 1080 it may record while
        // bursting, but not while the recording state is null.
        Assert.False(camera.CanRecord);
        camera.IsBursting = false;
        Assert.True(camera.CanRecord);
        camera.CanTakePicture = false;
        camera.IsBursting = true;
        // Turning on burst makes pictures possible again.
        Assert.True(camera.CanTakePicture);
        Assert.False(camera.CanRecord);
        camera.Preset = VideoFormat.HD1080;
        Assert.True(camera.CanRecord);
        camera.IsRecording = null;
        Assert.False(camera.CanRecord);
    }

    [Fact]
    public void StillsRemainingFollowsDiskSpaceFormatAndQuality()
    {
        camera.JPEGQuality = 100;
        camera.DiskSpaceRemainingGB = 36;
        // Without a JPEG resolution no count can be given.
        Assert.Null(camera.StillsRemaining);

        camera.JPEGResolution = "4000x3000";
        // With 36 GB at 4000x3000: quality 100 gives 10000, quality 50 gives 20000, and RAW gives
        // 1500.
        Assert.Equal("10000", camera.StillsRemaining);
        camera.JPEGQuality = 50;
        Assert.Equal("20000", camera.StillsRemaining);
        camera.ImageFormat = "RAW";
        Assert.Equal("1500", camera.StillsRemaining);
        services.Received("control: ZoomLevel 1");
    }

    [Fact]
    public void TheLinkInUseFollowsTheChoiceAndTheConnection()
    {
        var other = new SubCTCPClient();
        var selection = new CommunicatorSelectionViewModel(new SelectableCommunicator(link, other), services, null, services);

        // Connecting the second link moves the selection to it without any choice being made.
        CameraLink.Connect(other);
        Assert.Equal(1, selection.SelectedIndex);
        Assert.Same(other, selection.Communicator.Selected);

        selection.SelectedIndex = 0;
        // A new index takes effect only through SelectionChangedCmd.
        selection.SelectionChangedCmd.Execute(null);
        Assert.Same(link, selection.Communicator.Selected);
    }
}
