using System.Drawing;
using System.Linq;
using System.Threading;
using SoldeNiaRayfinControl;
using SoldeNiaTools.Communicators;
using SoldeNiaTools.Enums;
using Xunit;

/// <summary>White balance, strobe and stream quality, against the camera stand-in.</summary>
public class AccessoryTests : IClassFixture<CameraLink>
{
    readonly CameraLink services;

    public AccessoryTests(CameraLink services)
    {
        this.services = services;
        services.Mark();
    }

    WhiteBalanceViewModel WhiteBalance() => new WhiteBalanceViewModel(CameraLink.Connect(), services, null, services);

    [Fact]
    public void GainsAreSentOncePerLockAndTheLockEnds()
    {
        var whiteBalance = WhiteBalance();

        whiteBalance.Red = 2;
        whiteBalance.GPercent = 40;
        services.Received("control: R 2");
        Assert.Equal(0, whiteBalance.GPercent);

        Thread.Sleep(700);
        whiteBalance.GPercent = 40;
        services.Received("control: G 1.21212121212121");
    }

    [Fact]
    public void CameraDataIsShown()
    {
        var whiteBalance = WhiteBalance();

        whiteBalance.UpdateCmd.Execute(null);

        CameraLink.Eventually(() => whiteBalance.WhiteBalances.Count == 4 && whiteBalance.Blue == 1.2);
        Assert.Equal(40, whiteBalance.BPercent);
        Assert.Equal(Tools.Unknown, whiteBalance.WhiteBalance);
        Assert.Equal(new[] { "Unknown", "Daylight", "Cloudy", "Reef" }, whiteBalance.WhiteBalances.Select(p => p.Item1));
        Assert.Equal(new[] { true, true, true, false }, whiteBalance.WhiteBalances.Select(p => p.Item2));
    }

    [Fact]
    public void PresetsAreSelectedAddedCancelledSavedAndDeleted()
    {
        var whiteBalance = WhiteBalance();
        whiteBalance.UpdateCmd.Execute(null);
        CameraLink.Eventually(() => whiteBalance.WhiteBalances.Count == 4);

        whiteBalance.SelectedWhiteBalanceValue = whiteBalance.WhiteBalances[1];
        whiteBalance.ModifyWhiteBalancePresetCmd.Execute(null);
        services.Received("control: WhiteBalancePreset Daylight");

        whiteBalance.AddNewPresetCmd.Execute(null);
        whiteBalance.WhiteBalancePresetName = "Wreck";
        whiteBalance.UpdateWhiteBalancePresetNameCmd.Execute(null);
        services.Received("control: AddWhiteBalancePreset Wreck");
        CameraLink.Eventually(() => !whiteBalance.IsAddingPreset);
        Assert.Equal("Wreck", whiteBalance.SelectedWhiteBalanceValue.Item1);

        whiteBalance.AddNewPresetCmd.Execute(null);
        Assert.True(whiteBalance.IsAddingPreset);
        whiteBalance.CancelAddPresetCmd.Execute(null);
        Assert.False(whiteBalance.IsAddingPreset);
        Assert.Equal("Wreck", whiteBalance.WhiteBalancePresetName);

        whiteBalance.HasChanged = true;
        Assert.True(whiteBalance.CanSave);
        whiteBalance.UpdateWhiteBalancePresetNameCmd.Execute(null);
        CameraLink.Eventually(() => !whiteBalance.HasChanged);
        services.Received("control: AddWhiteBalancePreset Wreck", 2);

        whiteBalance.UpdateWhiteBalancePresetNameCmd.Execute(null);
        services.Received("control: DeleteWhiteBalancePreset Wreck");
        services.Received("control: WhiteBalancePreset Unknown");
        Assert.Equal(Tools.Unknown, whiteBalance.SelectedWhiteBalanceValue.Item1);
        CameraLink.Eventually(() => whiteBalance.WhiteBalances.Count == 4 && whiteBalance.WhiteBalances.All(p => p.Item1 != "Wreck"));
    }

    [Fact]
    public void APresetAddedBeforeItIsNamedCanBeSelectedAgain()
    {
        var whiteBalance = WhiteBalance();
        whiteBalance.IsAddingPreset = true;
        whiteBalance.UpdateWhiteBalancePresetNameCmd.Execute(null);
        CameraLink.Eventually(() => !whiteBalance.IsAddingPreset);
        var added = whiteBalance.SelectedWhiteBalanceValue;

        whiteBalance.SelectedWhiteBalanceValue = whiteBalance.WhiteBalances[0];
        whiteBalance.SelectedWhiteBalanceValue = added;

        Assert.Null(whiteBalance.WhiteBalancePresetName);
    }

    [Fact]
    public void AutoWhiteBalanceAndItsReadingAreAsked()
    {
        var whiteBalance = WhiteBalance();

        whiteBalance.WhiteBalanceAutoCmd.Execute("On");
        whiteBalance.WhiteBalanceCmd.Execute(null);

        services.Received("control: AutoWhiteBalance On");
        services.Received("control: WhiteBalance");
    }

    [Fact]
    public void StrobeCommandsReachTheDevice()
    {
        var strobe = new StrobeViewModel(CameraLink.Connect(), services, null, services)
        {
            IsStrobeEnabled = true, IsTriggerEnabled = true, LampBrightness = 7, StrobeBrightness = 45, ExposureStops = 2,
        };

        strobe.EnableStrobeCmd.Execute(null);
        strobe.EnableTriggerCmd.Execute(null);
        strobe.ToggleStrobeCmd.Execute(null);
        strobe.LampBrightnessCmd.Execute(null);
        strobe.StrobeBrightnessCmd.Execute(null);
        strobe.UpdateExposureStopsCmd.Execute(null);
        strobe.SendCmd.Execute("Product On");

        Assert.Equal(StrobeStates.On, strobe.StrobeState);
        foreach (var setting in new[] { "\"IsStrobeEnabled\":\"True\"", "\"IsTriggerEnabled\":\"True\"", "\"StrobeState\":\"On\"", "\"LampBrightness\":\"7\"", "\"StrobeBrightness\":\"45\"", "\"ExposureStops\":\"2\"", "\"Product\":\"On\"" })
            services.Received($"http: POST /settings {{{setting}}}");
        strobe.ToggleStrobeCmd.Execute(null);
        Assert.Equal(StrobeStates.Off, strobe.StrobeState);
    }

    [Fact]
    public void StrobeBrightnessIsShownFromZeroToHundred()
    {
        var strobe = new StrobeViewModel(new SubCTCPClient(), services, null, services);

        Assert.Equal(new[] { 0, 50, 100 }, new[] { 25, 45, 65 }.Select(value => { strobe.StrobeBrightness = value; return strobe.DisplayStrobeBrightness; }));
    }

    [Fact]
    public void QualityPresetIsFetchedOnConnectAndPosted()
    {
        var link = new SubCTCPClient();
        var quality = new QualityViewModel(link, services, null, services);

        CameraLink.Connect(link);
        CameraLink.Eventually(() => quality.QualityKey == "360P");

        quality.QualityKey = "1080P";
        quality.SetQualityCmd.Execute(null);
        services.Received("http: POST /settings {\"resolution\":\"1920x1080\",\"bitrate\":\"10000\"}");
        Assert.Equal(new Size(1920, 1080), quality.Quality.Resolution);

        quality.QualityKey = "4K";
        quality.SetQualityCmd.Execute(null);
        services.Received("http: POST /settings {\"resolution\":\"1920x1080\",\"bitrate\":\"10000\"}", 2);
    }
}
