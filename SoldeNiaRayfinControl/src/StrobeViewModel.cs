using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using Newtonsoft.Json;
using SoldeNiaTools.Attributes;
using SoldeNiaTools.Communicators.Interfaces;
using SoldeNiaTools.Enums;
using SoldeNiaTools.Extras.Messaging.Interfaces;
using SoldeNiaTools.Extras.Models;
using SoldeNiaTools.Settings;
using SoldeNiaTools.Settings.Interfaces;

/// <summary>
/// View model for lamp controls
/// </summary>
public sealed partial class StrobeViewModel : ObservableObject
{
    /// <summary>
    /// The controlling rf device to manipulate
    /// </summary>
    private readonly ICommunicator _rfCommunicator;

    /// <summary>
    /// Lamp brightness starts at 5 and every other level, flag and state starts at its type default
    /// until something assigns it.
    /// </summary>
    public StrobeViewModel(ICommunicator communicator, ISettingsService settings,
                           IDialogService overlay, IHelpService helpService)
    {
        // The settings, dialog and help services passed in are not kept; only the communicator is
        // stored for later device calls.
        _rfCommunicator = communicator;
    }

    ///<inheritdoc cref=nameof(AttachedAuxDevice)/>
    private string _attachedAuxDevice = string.Empty;

    ///<inheritdoc cref=nameof(DisplayStrobeBrightness)/>
    private int _displayStrobeBrightness;

    /// <summary>
    /// Command Object for enabling the strobe
    /// </summary>
    private RelayCommand _enableStrobeCmd;

    /// <summary>
    /// Command Object for enabling the trigger
    /// </summary>
    private RelayCommand _enableTriggerCmd;

    ///<inheritdoc cref=nameof(ExposureStops)/>
    private int _exposureStops;

    ///<inheritdoc cref=nameof(IsLampOn)/>
    private bool _isLampOn;

    ///<inheritdoc cref=nameof(IsStrobeEnabled)/>
    private bool _isStrobeEnabled;

    ///<inheritdoc cref=nameof(IsTriggerEnabled)/>
    private bool _isTriggerEnabled;

    ///<inheritdoc cref=nameof(LampBrightness)/>
    private int _lampBrightness = 5;

    ///<inheritdoc cref=nameof(LampBrightnessCmd)/>
    private RelayCommand _lampBrightnessCmd;

    ///<inheritdoc cref=nameof(ProductState)/>
    private string _productState;

    ///<inheritdoc cref=nameof(SendCmd)/>
    private RelayCommand<string> _sendCmd;

    ///<inheritdoc cref=nameof(StrobeBrightness)/>
    private int _strobeBrightness;

    /// <summary>
    /// Command Object for changing the strobe brightness
    /// </summary>
    private RelayCommand _strobeBrightnessCmd;

    ///<inheritdoc cref=nameof(StrobeState)/>
    private StrobeStates _strobeState;

    /// <summary>
    /// Command Object for toggling the trigger strobe
    /// </summary>
    private RelayCommand _toggleStrobeCmd;

    ///<inheritdoc cref=nameof(UpdateExposureStopsCmd)/>
    private RelayCommand _updateExposureStopsCmd;

    /// <inheritdoc cref=nameof(_attachedAuxDevice)/>
    public string AttachedAuxDevice
    {
        get => _attachedAuxDevice;
        // Set raises a property change only when the value differs, so repeated assignments of the
        // same device name notify no one.
        set => Set(nameof(AttachedAuxDevice), ref _attachedAuxDevice, value);
    }

    /// <summary>
    ///     Value of <see cref="StrobeBrightness" /> less 25, in steps of 0.4, for presentation
    /// </summary>
    public int DisplayStrobeBrightness
    {
        // Written by the StrobeBrightness setter; assigning this property directly leaves
        // StrobeBrightness unchanged, so the two can disagree.
        get => _displayStrobeBrightness;
        set => Set(nameof(DisplayStrobeBrightness), ref _displayStrobeBrightness, value);
    }

    /// <summary>
    /// Command Object for enabling the strobe
    /// </summary>
    public RelayCommand EnableStrobeCmd =>
        _enableStrobeCmd ?? (_enableStrobeCmd = new RelayCommand(SendEnableStrobeCmd));

    /// <summary>
    /// Command Object for enabling the trigger
    /// </summary>
    public RelayCommand EnableTriggerCmd =>
        _enableTriggerCmd ?? (_enableTriggerCmd = new RelayCommand(SendEnableTriggerCmd));

    /// <inheritdoc cref=nameof(_exposureStops)/>
    public int ExposureStops
    {
        get => _exposureStops;
        set => Set(nameof(ExposureStops), ref _exposureStops, value);
    }

    /// <inheritdoc cref=nameof(_isLampOn)/>
    public bool IsLampOn
    {
        get => _isLampOn;
        set => Set(nameof(IsLampOn), ref _isLampOn, value);
    }

    /// <inheritdoc cref=nameof(_isStrobeEnabled)/>
    public bool IsStrobeEnabled
    {
        get => _isStrobeEnabled;
        set => Set(nameof(IsStrobeEnabled), ref _isStrobeEnabled, value);
    }

    /// <inheritdoc cref=nameof(_isTriggerEnabled)/>
    public bool IsTriggerEnabled
    {
        get => _isTriggerEnabled;
        set => Set(nameof(IsTriggerEnabled), ref _isTriggerEnabled, value);
    }

    /// <inheritdoc cref=nameof(_lampBrightness)/>
    public int LampBrightness
    {
        get => _lampBrightness;
        set => Set(nameof(LampBrightness), ref _lampBrightness, value);
    }

    /// <inheritdoc cref=nameof(_lampBrightnessCmd)/>
    public RelayCommand LampBrightnessCmd =>
        _lampBrightnessCmd ?? (_lampBrightnessCmd = new RelayCommand(SetLampBrightness));

    /// <inheritdoc cref=nameof(_productState)/>
    public string ProductState
    {
        get => _productState;
        set
        {
            // The value is stored and change notification raised before the "On" check, so a
            // listener always sees the new state first.
            Set(nameof(ProductState), ref _productState, value);
            // The value "On" is compared by exact, case-sensitive string match; any other casing
            // takes no extra step.
            if (value == "On")
                Console.WriteLine();
        }
    }

    /// <inheritdoc cref=nameof(_sendCmd)/>
    public RelayCommand<string> SendCmd =>
        _sendCmd ?? (_sendCmd = new RelayCommand<string>(SendMessage));

    /// <inheritdoc cref=nameof(_strobeBrightness)/>
    public int StrobeBrightness
    {
        get => _strobeBrightness;
        set
        {
            // The display value is recomputed every time this setter runs, so assigning
            // StrobeBrightness is the only path that keeps DisplayStrobeBrightness in step with
            // it.
            Set(nameof(StrobeBrightness), ref _strobeBrightness, value);
            // Maps the raw strobe value onto the displayed scale: a raw value of 25 shows as 0 and
            // each 0.4 above it adds one, so 65 shows as 100 and 45 shows as 50. Values below 25
            // give negative display numbers.
            DisplayStrobeBrightness = (int)Math.Round((StrobeBrightness - 25) / 0.4);
        }
    }

    /// <inheritdoc cref=nameof(_strobeBrightnessCmd)/>
    public RelayCommand StrobeBrightnessCmd =>
        _strobeBrightnessCmd ??
        (_strobeBrightnessCmd = new RelayCommand(SetStrobeBrightness));

    /// <inheritdoc cref=nameof(_strobeState)/>
    [Converter(typeof(StrobeStateConverter))]
    public StrobeStates StrobeState
    {
        get => _strobeState;
        set => Set(nameof(StrobeState), ref _strobeState, value);
    }

    /// <inheritdoc cref=nameof(_toggleStrobeCmd)/>
    public RelayCommand ToggleStrobeCmd => _toggleStrobeCmd ??
                                           (_toggleStrobeCmd = new RelayCommand(ToggleStrobe));

    /// <inheritdoc cref=nameof(_updateExposureStopsCmd)/>
    public RelayCommand UpdateExposureStopsCmd =>
        _updateExposureStopsCmd ??
        (_updateExposureStopsCmd = new RelayCommand(UpdateExposureStops));

    private void SendEnableStrobeCmd() => SendMessage($"{nameof(IsStrobeEnabled)} {IsStrobeEnabled}");

    private void SendEnableTriggerCmd() => SendMessage($"{nameof(IsTriggerEnabled)} {IsTriggerEnabled}");

    /// <summary>
    /// Turns the strobe on when it is off and off otherwise, and tells the device.
    /// </summary>
    private void ToggleStrobe()
    {
        StrobeState = StrobeState == StrobeStates.Off ? StrobeStates.On : StrobeStates.Off;
        SendMessage($"{nameof(StrobeState)} {StrobeState}");
    }

    private void SetLampBrightness() => SendMessage($"{nameof(LampBrightness)} {LampBrightness}");

    private void SetStrobeBrightness() => SendMessage($"{nameof(StrobeBrightness)} {StrobeBrightness}");

    private void UpdateExposureStops() => SendMessage($"{nameof(ExposureStops)} {ExposureStops}");

    /// <summary>
    /// Posts "Name value" to the rf device's settings as {"Name": "value"}, on port 5000 at the link's address.
    /// Failures are swallowed, as for the stream quality.
    /// </summary>
    private async void SendMessage(string message)
    {
        var words = message.Split(new[] { ' ' }, 2);
        var json = JsonConvert.SerializeObject(new Dictionary<string, string> { { words[0], words.Length > 1 ? words[1] : string.Empty } });
        using var client = new HttpClient { BaseAddress = new Uri($"http://{_rfCommunicator.Address["Address"]}:5000") };
        try
        {
            _ = await client.PostAsync("/settings", new StringContent(json)).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }
}
