// Example: what the front end does with the control view models, without a window. It hands in the services,
// connects to the camera's control port, runs the view models' commands and prints what comes back.
// Start it inside the network namespace, with the camera stand-in running: mono ControlExample.exe [IP]
using System;
using System.Linq;
using System.Net;
using System.Threading;
using SoldeNia.Core.Models;
using SoldeNiaRayfinControl.Models;
using SoldeNiaTools.Communicators;
using SoldeNiaTools.Extras.Messaging.Interfaces;
using SoldeNiaTools.Interfaces;
using SoldeNiaTools.Models;
using SoldeNiaTools.Settings.Interfaces;

class Example : IDispatcher, ISettingsService, IHelpService
{
    /// <summary>
    /// Runs the action at once on the calling thread, since there is no UI thread to post it to;
    /// the lock lets only one action run at a time, whichever thread calls.
    /// </summary>
    public void Invoke(Action action)
    {
        lock (this)
            action();
    }

    /// <summary>Prints the values once the camera had time to answer.</summary>
    static void Show(string step, Func<string> values)
    {
        // The pause gives the camera time to answer, and values is a delegate so that it is read
        // only after the pause; reading it at the call would print the state from before the
        // replies came in.
        Thread.Sleep(700);
        Console.WriteLine($"{step}: {values()}");
    }

    static void Main(string[] args)
    {
        // This one object serves as dispatcher, settings service and help service for every view
        // model and for the camera controller.
        var services = new Example();
        // The same link object is handed to every view model and to the camera controller, so all
        // of them send over the one connection made below.
        var link = new SubCTCPClient();
        // The dialog service is WPF's, so none is handed in: only the WPF-bound paths call it.
        var selection = new CommunicatorSelectionViewModel(new SelectableCommunicator(link), services, null, services);
        var quality = new QualityViewModel(link, services, null, services);
        var whiteBalance = new WhiteBalanceViewModel(link, services, null, services);
        var strobe = new StrobeViewModel(link, services, null, services);
        // The first argument, if given, is the camera's IP address; IPAddress.Parse throws a
        // FormatException on text that is not one.
        var address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
        // Result blocks Main until the attempt on control port 8888 ends; when it reports false,
        // nothing else runs.
        if (!link.ConnectAsync(new EthernetAddress(address, 8888, "Rayfin")).Result)
        {
            Console.WriteLine($"No camera at {address}:8888.");
            return;
        }
        Show("link", () => string.Join(", ", $"selected {selection.SelectedIndex}", selection.Communicator.Selected == link));
        Show("quality fetched", () => string.Join(", ", quality.QualityKey));

        // A connect event reaching the camera controller runs its WPF-bound version check, so it comes after the link.
        var camera = new CameraController(link, services, "Rayfin", null, services, services, new FeatureToggler());
        // These names go through SendCmd one after another without waiting; their answers come
        // back over the link, and the Show call below waits for them.
        foreach (var name in new[] { "ISOValues", "ISO", "MinShutter", "MaxShutter", "ShutterSpeed", "Preset", "LensType", "ImageFormat", "JPEGQuality", "JPEGResolution", "DiskSpaceRemainingGB", "AppVersion" })
            camera.SendCmd.Execute(name);
        Show("camera", () => string.Join(", ", $"ISO {camera.ISO} of {string.Join("/", camera.ISOValues)}", $"shutter {camera.ShutterSpeed} of {camera.ShutterSpeeds.Count}",
            camera.Preset, camera.LensType, $"stills {camera.StillsRemaining}", $"app {camera.AppVersion}"));
        camera.ISOUpCmd.Execute(null);
        camera.ShutterUpCmd.Execute(null);
        camera.SetExposureCmd.Execute(true);
        camera.RecordToggleCmd.Execute(null);
        camera.ToggleBurstStillCmd.Execute(null);
        // ZoomLevel is set before ZoomCmd runs with a null parameter, and each property below is
        // likewise set before its command runs.
        camera.ZoomLevel = 3;
        camera.ZoomCmd.Execute(null);
        Show("commands", () => string.Join(", ", $"ISO {camera.ISO}", $"shutter {camera.ShutterSpeed}", $"auto exposure {camera.IsAutoExposure}",
            $"recording {camera.IsRecording}", $"bursting {camera.IsBursting}", $"can record {camera.CanRecord}", $"zoom {camera.State["ZoomLevel"]}"));

        whiteBalance.UpdateCmd.Execute(null);
        Show("white balance", () => string.Join(", ", whiteBalance.Red, whiteBalance.Green, whiteBalance.Blue, whiteBalance.WhiteBalance, string.Join("/", whiteBalance.WhiteBalances.Select(p => p.Item1))));
        whiteBalance.RPercent = 60;
        // Index 1 needs at least two presets from the update above; with fewer, the indexer
        // throws.
        whiteBalance.SelectedWhiteBalanceValue = whiteBalance.WhiteBalances[1];
        whiteBalance.ModifyWhiteBalancePresetCmd.Execute(null);
        whiteBalance.AddNewPresetCmd.Execute(null);
        whiteBalance.WhiteBalancePresetName = "Wreck";
        whiteBalance.UpdateWhiteBalancePresetNameCmd.Execute(null);
        whiteBalance.WhiteBalanceAutoCmd.Execute("On");
        whiteBalance.UpdateCmd.Execute(null);
        Show("white balance", () => string.Join(", ", $"red {whiteBalance.Red}", $"preset {whiteBalance.SelectedWhiteBalanceValue.Item1}", string.Join("/", whiteBalance.WhiteBalances.Select(p => p.Item1))));
        whiteBalance.UpdateWhiteBalancePresetNameCmd.Execute(null);
        Show("white balance", () => string.Join(", ", $"deleted, preset {whiteBalance.SelectedWhiteBalanceValue.Item1}", string.Join("/", whiteBalance.WhiteBalancePresetRange)));

        strobe.IsStrobeEnabled = true;
        strobe.EnableStrobeCmd.Execute(null);
        strobe.IsTriggerEnabled = true;
        strobe.EnableTriggerCmd.Execute(null);
        strobe.ToggleStrobeCmd.Execute(null);
        strobe.LampBrightness = 7;
        strobe.LampBrightnessCmd.Execute(null);
        strobe.StrobeBrightness = 45;
        strobe.StrobeBrightnessCmd.Execute(null);
        strobe.ExposureStops = 2;
        strobe.UpdateExposureStopsCmd.Execute(null);
        Show("strobe", () => string.Join(", ", strobe.StrobeState, $"display {strobe.DisplayStrobeBrightness}"));
        // QualityKey is set before SetQualityCmd runs, and the quality that is printed is read
        // back only after the pause.
        quality.QualityKey = "1080P";
        quality.SetQualityCmd.Execute(null);
        Show("quality posted", () => string.Join(", ", quality.Quality.Resolution, quality.Quality.Bitrate));
    }
}
