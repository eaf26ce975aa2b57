/*
 * Keeps a chosen stream quality for an RF device and syncs it with the device over HTTP on port
 * 5000. The constructor fills three presets keyed by names such as "720P" and subscribes
 * FetchPreset to the communicator's connection changes. On connect, FetchPreset reads the device's
 * /settings, finds the preset whose height matches the reported resolution and stores that
 * preset's name in QualityKey. PostQuality, run by SetQualityCmd, turns QualityKey into a preset
 * through PresetOrDefault and posts its resolution and bitrate to /settings. Errors raised inside
 * either request's try block are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNiaTools.Communicators.Interfaces;
using SoldeNiaTools.Extras.Messaging.Interfaces;
using SoldeNiaTools.Extras.Models;
using SoldeNiaTools.Models;
using SoldeNiaTools.Settings;
using SoldeNiaTools.Settings.Interfaces;

/// <summary>
/// View model for the stream quality of an RF system
/// </summary>
public sealed partial class QualityViewModel : ObservableObject
{
    private readonly ICommunicator _communicator;
    private readonly IDialogService _dialogs;
    private Dictionary<string, StreamQuality> _presets = new Dictionary<string, StreamQuality>();
    private StreamQuality _quality;
    private RelayCommand _setQualityCmd;
    /// <summary>
    /// Marked Savable and starting at "720P", this key chooses which preset PresetOrDefault
    /// returns.
    /// </summary>
    private string _qualityKey = "720P";

    public QualityViewModel(ICommunicator communicator, ISettingsService settings, IDialogService overlay,
                            IHelpService helpService)
    {
        _dialogs = overlay;
        _communicator = communicator;
        Presets.Add("360P", new StreamQuality(new Size(640, 360), 1000));
        Presets.Add("720P", new StreamQuality(new Size(1280, 720), 5000));
        Presets.Add("1080P", new StreamQuality(new Size(1920, 1080), 10000));
        // The presets are filled before subscribing, so a later connect can match the device's
        // resolution against them.
        _communicator.IsConnectedChanged += FetchPreset;
        // QualityKey is still "720P" here, so Quality starts as 1280x720 at 5000.
        Quality = PresetOrDefault;
    }

    ///<inheritdoc cref=nameof(_presets)/>
    public Dictionary<string, StreamQuality> Presets
    {
        get => _presets;
        set => Set(nameof(Presets), ref _presets, value);
    }

    ///<inheritdoc cref=nameof(_quality)/>
    public StreamQuality Quality
    {
        get => _quality;
        set => Set(nameof(Quality), ref _quality, value);
    }

    ///<inheritdoc cref=nameof(_qualityKey)/>
    [Savable]
    public string QualityKey
    {
        get => _qualityKey;
        set => Set(nameof(QualityKey), ref _qualityKey, value);
    }

    /// <summary>
    /// The preset that QualityKey names, else 1920x1080 at 10000.
    /// </summary>
    private StreamQuality PresetOrDefault => Presets.ContainsKey(QualityKey) ? Presets[QualityKey] : new StreamQuality(new Size(1920, 1080), 10000);

    ///<inheritdoc cref=nameof(_setQualityCmd)/>
    public RelayCommand SetQualityCmd => _setQualityCmd ?? new RelayCommand(PostQuality);

    private async void PostQuality()
    {
        // Quality is rebuilt from QualityKey before posting, so a key chosen by FetchPreset takes
        // effect here. For example, "1080P" posts {"resolution":"1920x1080","bitrate":"10000"}.
        Quality = PresetOrDefault;
        var data = new Dictionary<string, string>
        {
            {"resolution", $"{Quality.Resolution.Width}x{Quality.Resolution.Height}"},
            {"bitrate", Quality.Bitrate.ToString()},
        };
        var json = JsonConvert.SerializeObject(data);
        using var client = new HttpClient();
        // The device is reached on port 5000 at the address stored under "Address"; a missing entry
        // throws here, outside the try block.
        client.BaseAddress = new Uri($"http://{_communicator.Address["Address"]}:5000");
        try
        {
            _ = await client.PostAsync("/settings", new StringContent(json)).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    private async void FetchPreset(object sender, bool isConnected)
    {
        // Acts only when the link connects; a disconnect returns at once with no request sent.
        if (!isConnected)
        {
            return;
        }

        try
        {
            var lookup = new QualityLookup();
            using var client = new HttpClient();
            client.BaseAddress = new Uri($"http://{_communicator.Address["Address"]}:5000");
            var settings = await client.GetFromJsonAsync<Dictionary<string, string>>("/settings");
            // If the reply has no "resolution" entry, this default makes "1080P" the match.
            lookup.reportedQuality = "1920x1080";
            if(settings.ContainsKey("resolution"))
            {
                lookup.reportedQuality = settings["resolution"];
            }

            if(settings.ContainsKey("bitrate"))
            {
                int.TryParse(settings["bitrate"], out var bitrate);
            }
            // Keys are tried in the dictionary's enumeration order, and the first match wins. For
            // example, "1280x720" fails against "x360", then matches "x720", which gives "720P".
            // When nothing matches, QualityKey stays as it was.
            var key = Presets.Keys.FirstOrDefault(lookup.Matches);
            if (!string.IsNullOrEmpty(key))
            {
                // Only the key changes here; Quality is recomputed from it on the next
                // PostQuality.
                QualityKey = key;
            }
        }
        catch
        {
        }
    }

    private sealed partial class QualityLookup
    {
        public string reportedQuality;

        /// <summary>
        /// A preset key such as "720P" matches a reported resolution of that height, such as "1280x720".
        /// </summary>
        public bool Matches(string key) => reportedQuality.EndsWith("x" + key.TrimEnd('P'));
    }
}
