/*
 * Mirrors a camera's white balance over an ICommunicator. The gain sliders send "R", "G" and "B"
 * commands, Update asks the camera for its state, and replies come back through OnDataReceived,
 * which writes fields without sending anything. After each gain is sent, a half-second timer holds
 * the loaded flag false, and during that time further gain changes and the update and request
 * commands are refused. Load rebuilds the preset list whenever the camera reports either name
 * list, and the preset commands add, save, select or delete entries by name before querying the
 * camera again.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using SoldeNiaRayfinControl;
using SoldeNiaTools.Communicators.Interfaces;
using SoldeNiaTools.Extras.Messaging.Interfaces;
using SoldeNiaTools.Interfaces;
using SoldeNiaTools.Messaging.Models;
using SoldeNiaTools.Settings.Interfaces;
using GalaSoft.MvvmLight.CommandWpf;
using GalaSoft.MvvmLight;
using System.Timers;
using System.Windows;

public sealed partial class WhiteBalanceViewModel : ObservableObject
{
    private readonly ICommunicator communicator;
    private readonly IDispatcher dispatcher;
    /// <summary>
    /// A System.Timers.Timer raises Elapsed on a thread-pool thread, so loaded is set back outside
    /// the dispatcher.
    /// </summary>
    private readonly Timer timer = new Timer();
    private RelayCommand? addNewPresetCmd;
    private double b;
    private int bPercent;
    private bool canAdd;
    private RelayCommand? cancelAddPresetCmd;
    private double g;
    private int gPercent;
    private bool hasChanged;
    private bool isAddingPreset;
    /// <summary>
    /// Starts true so the first values can be set; the gain setters clear it and the half-second
    /// timer sets it again.
    /// </summary>
    private bool loaded = true;
    private RelayCommand? modifyWhiteBalancePresetCmd;
    private double r;
    private int rPercent;
    /// <summary>
    /// Item1 is the shown name. Item2 is true for the unknown entry and the camera's own white
    /// balances, and false for user presets, which is what CanSave checks.
    /// </summary>
    private Tuple<string?, bool> selectedWhiteBalanceValue = defaultTuple;
    /// <summary>
    /// Written before every non-null assignment to SelectedWhiteBalanceValue, even when the value
    /// does not change.
    /// </summary>
    private Tuple<string?, bool> selectedWhiteBalanceValueBackup;
    /// <summary>
    /// Set in the constructor to clear HasChanged. It is invoked on a real selection change and
    /// after a preset is selected.
    /// </summary>
    private EventHandler? selectionChanged;
    private static readonly Tuple<string?, bool> defaultTuple = new Tuple<string?, bool>(Tools.Unknown, true);
    private RelayCommand? updateCmd;
    private RelayCommand? updateWhiteBalancePresetNameCmd;
    private string? whiteBalance;
    private RelayCommand<string?>? whiteBalanceAutoCmd;
    private RelayCommand? whiteBalanceCmd;
    private string? whiteBalancePresetName;
    public RelayCommand AddNewPresetCmd => addNewPresetCmd ??= new RelayCommand(AddNewPreset);

    public double Blue
    {
        get => b;
        set
        {
            // While loaded is false, the value is dropped without being stored and nothing is
            // sent.
            if (loaded && Set(nameof(Blue), ref b, value))
            {
                // A gain becomes a percent at 33 per unit, so 1.0 becomes 33. Convert.ToInt32
                // rounds half to even, so 1.5 (49.5) becomes 50.
                BPercent = Convert.ToInt32(value * 33);
            }
        }
    }

    public int BPercent
    {
        get => bPercent;
        set
        {
            if (loaded && Set(nameof(BPercent), ref bPercent, value))
            {
                // Sends the percent back as a gain: 33 gives "B 1", and 50 gives about 1.515.
                _ = communicator.SendAsync($"B {(double)BPercent / 33}");
                // Blue calls this setter while loaded is still true, so the send happens before
                // the lock starts.
                loaded = false;
                timer.Start();
            }
        }
    }

    public bool CanAdd
    {
        get => canAdd;
        set => Set(nameof(CanAdd), ref canAdd, value);
    }

    public RelayCommand CancelAddPresetCmd => cancelAddPresetCmd ??= new RelayCommand(CancelAddPreset);

    /// <summary>
    /// Only a user preset (Item2 false) with pending changes can be saved.
    /// </summary>
    public bool CanSave => HasChanged && !SelectedWhiteBalanceValue.Item2;

    public double Green
    {
        get => g;
        set
        {
            if (loaded && Set(nameof(Green), ref g, value))
            {
                GPercent = Convert.ToInt32(value * 33);
            }
        }
    }

    public int GPercent
    {
        get => gPercent;
        set
        {
            if (loaded && Set(nameof(GPercent), ref gPercent, value))
            {
                _ = communicator.SendAsync($"G {(double)GPercent / 33}");
                loaded = false;
                timer.Start();
            }
        }
    }

    public bool HasChanged
    {
        get => hasChanged;
        set
        {
            _ = Set(nameof(HasChanged), ref hasChanged, value);
            // CanSave depends on HasChanged, so CanSave is announced on every assignment, even an
            // unchanged one.
            RaisePropertyChanged(nameof(CanSave));
        }
    }

    public bool IsAddingPreset
    {
        get => isAddingPreset;
        set => Set(nameof(IsAddingPreset), ref isAddingPreset, value);
    }

    public RelayCommand ModifyWhiteBalancePresetCmd => modifyWhiteBalancePresetCmd ??= new RelayCommand(ModifyWhiteBalancePreset);
    public double Red
    {
        get => r;
        set
        {
            if (loaded && Set(nameof(Red), ref r, value))
            {
                RPercent = Convert.ToInt32(value * 33);
            }
        }
    }

    public int RPercent
    {
        get => rPercent;
        set
        {
            if (loaded && Set(nameof(RPercent), ref rPercent, value))
            {
                _ = communicator.SendAsync($"R {(double)RPercent / 33}");
                loaded = false;
                timer.Start();
            }
        }
    }

    public Tuple<string?, bool> SelectedWhiteBalanceValue
    {
        get => selectedWhiteBalanceValue;
        set
        {
            if (value is null)
            {
                return;
            }
            selectedWhiteBalanceValueBackup = selectedWhiteBalanceValue;
            // The backup is already written when an equal value returns here.
            if (!Set(nameof(SelectedWhiteBalanceValue), ref selectedWhiteBalanceValue, value))
            {
                return;
            }
            // The constructor's handler clears HasChanged, and then the name box takes the
            // selected name.
            selectionChanged?.Invoke(this, EventArgs.Empty);
            WhiteBalancePresetName = SelectedWhiteBalanceValue.Item1;
        }
    }

    /// <summary>
    /// Refused while a gain send holds the lock.
    /// </summary>
    public RelayCommand UpdateCmd => updateCmd ??= new RelayCommand(Update, () => loaded);
    public RelayCommand UpdateWhiteBalancePresetNameCmd => updateWhiteBalancePresetNameCmd ??= new RelayCommand(UpdateWhiteBalancePresetName);
    public string? WhiteBalance
    {
        get => whiteBalance;
        set
        {
            // A zero reading is shown as the unknown entry instead of a number.
            if (value == "0.00K")
            {
                value = Tools.Unknown;
            }
            _ = Set(nameof(WhiteBalance), ref whiteBalance, value);
        }
    }

    public RelayCommand<string?> WhiteBalanceAutoCmd => whiteBalanceAutoCmd ??= new RelayCommand<string?>(ChangeAutoWhiteBalance);

    public RelayCommand WhiteBalanceCmd => whiteBalanceCmd ??= new RelayCommand(RequestWhiteBalance, () => loaded);
    public string? WhiteBalancePresetName
    {
        get => whiteBalancePresetName;
        set
        {
            // A name equal to Tools.Update is never stored, so the name box keeps its previous
            // text.
            if (string.Equals(value, Tools.Update))
            {
                return;
            }
            _ = Set(nameof(WhiteBalancePresetName), ref whiteBalancePresetName, value);
        }
    }

    public ObservableCollection<string?> WhiteBalancePresetRange { get; } = new ObservableCollection<string?>();

    public ObservableCollection<string?> WhiteBalanceRange { get; } = new ObservableCollection<string?>();

    public ObservableCollection<Tuple<string?, bool>> WhiteBalances { get; } = new ObservableCollection<Tuple<string?, bool>>();

    public WhiteBalanceViewModel(ICommunicator communicator, ISettingsService settingsService, IDialogService dialogService, IDispatcher dispatcher)
    {
        this.communicator = communicator;
        this.dispatcher = dispatcher;
        // Sets the 500 ms lock that follows each gain send.
        timer.Interval = TimeSpan.FromSeconds(.5).TotalMilliseconds;
        timer.Elapsed += OnTimerElapsed;
        selectionChanged = (sender, e) => HasChanged = false;
        communicator.IsConnectedChanged += OnIsConnectedChanged;
        communicator.DataReceived += OnDataReceived;
        // Both name lists are still empty here, so this leaves only the unknown entry.
        Load();
    }

    private void OnIsConnectedChanged(object? sender, bool isConnected)
    {
        if (!isConnected)
        {
            // A null value passes the setter unchanged and clears the shown white balance.
            WhiteBalance = null;
        }
    }

    /// <summary>
    /// The presets to choose from: the unknown entry, the camera's own white balances, then the user's presets.
    /// </summary>
    private void Load()
    {
        WhiteBalances.Clear();
        WhiteBalances.Add(defaultTuple);
        foreach (var name in WhiteBalanceRange)
        {
            WhiteBalances.Add(new Tuple<string?, bool>(name, true));
        }
        foreach (var name in WhiteBalancePresetRange)
        {
            WhiteBalances.Add(new Tuple<string?, bool>(name, false));
        }
    }

    /// <summary>
    /// The half-second lock after a gain was sent ends.
    /// </summary>
    private void OnTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        timer.Stop();
        loaded = true;
    }

    /// <summary>
    /// The camera's lines "R 1.5", "G 1", "B 1.2", "WhiteBalance 5600K", "WhiteBalanceRange Daylight,Cloudy" and
    /// "WhiteBalancePresetRange Dive" are shown. The gains are stored without being sent back.
    /// </summary>
    private void OnDataReceived(object? sender, NotifyEventArgs e)
    {
        // Splits at the first space only, so "WhiteBalanceRange Daylight,Cloudy" keeps its comma
        // list whole. A message with no space is ignored.
        var words = e.Message.Split(new[] { ' ' }, 2);
        if (words.Length < 2)
        {
            return;
        }
        // Bound collections and properties change on the dispatcher; keywords other than these six
        // fall through unhandled.
        dispatcher?.Invoke(() =>
        {
            switch (words[0])
            {
                case "R":
                    ShowGain(ref r, ref rPercent, words[1], nameof(Red));
                    break;
                case "G":
                    ShowGain(ref g, ref gPercent, words[1], nameof(Green));
                    break;
                case "B":
                    ShowGain(ref b, ref bPercent, words[1], nameof(Blue));
                    break;
                case nameof(WhiteBalance):
                    WhiteBalance = words[1];
                    break;
                case nameof(WhiteBalanceRange):
                    Fill(WhiteBalanceRange, words[1]);
                    break;
                case nameof(WhiteBalancePresetRange):
                    Fill(WhiteBalancePresetRange, words[1]);
                    break;
            }
        });
    }

    private void ShowGain(ref double gain, ref int percent, string value, string name)
    {
        // Writes through ref instead of the setters, so nothing is sent back, the timer is not
        // started and the loaded flag does not block the change. For example, "R 1.5" gives r 1.5
        // and rPercent 50.
        gain = double.Parse(value, CultureInfo.InvariantCulture);
        percent = Convert.ToInt32(gain * 33);
        RaisePropertyChanged(name);
        // "Red"[0] + "Percent" gives "RPercent", which matches the percent property name.
        RaisePropertyChanged(name[0] + "Percent");
    }

    private void Fill(ObservableCollection<string?> range, string names)
    {
        range.Clear();
        // Empty names from doubled or trailing commas are dropped.
        foreach (var name in names.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
        {
            range.Add(name);
        }
        // Both lists feed WhiteBalances, so it is rebuilt after either one changes.
        Load();
    }

    private void AddNewPreset()
    {
        IsAddingPreset = true;
        // The new preset's name is typed into an empty box.
        WhiteBalancePresetName = string.Empty;
    }

    private void CancelAddPreset()
    {
        IsAddingPreset = false;
        // Puts back the selected preset's name.
        WhiteBalancePresetName = SelectedWhiteBalanceValue.Item1;
    }

    private async void ModifyWhiteBalancePreset() => await SelectPresetAsync();

    /// <summary>
    /// Adds the preset that is being named, else saves the selected one, or deletes it when it has no change.
    /// </summary>
    private async void UpdateWhiteBalancePresetName()
    {
        if (IsAddingPreset)
        {
            await AddPresetAsync();
        }
        else
        {
            await SavePresetAsync();
        }
    }

    private void ChangeAutoWhiteBalance(string? mode) => _ = communicator.SendAsync($"AutoWhiteBalance {mode}");

    private void RequestWhiteBalance() => _ = communicator.SendAsync(nameof(WhiteBalance));

    /// <summary>
    /// Asks the camera for its gains, white balance and preset lists.
    /// </summary>
    private async void Update()
    {
        // Each query waits for its send to finish before the next one starts; the answers arrive
        // separately through OnDataReceived.
        foreach (var name in new[] { "R", "G", "B", nameof(WhiteBalance), nameof(WhiteBalanceRange), nameof(WhiteBalancePresetRange) })
        {
            await communicator.SendAsync(name);
        }
    }

    private async Task SelectPresetAsync()
    {
        // The Tools.Update entry is not sent as a preset, but its name is still copied back below.
        if (!string.Equals(SelectedWhiteBalanceValue.Item1, Tools.Update))
        {
            _ = communicator.SendAsync($"{Tools.WhiteBalancePreset} {SelectedWhiteBalanceValue.Item1}");
        }

        // Waits 250 ms before clearing HasChanged and copying the name.
        await Task.Delay(250);
        selectionChanged?.Invoke(this, EventArgs.Empty);
        WhiteBalancePresetName = SelectedWhiteBalanceValue.Item1;
    }

    private async Task AddPresetAsync()
    {
        var newPreset = new Tuple<string?, bool>(WhiteBalancePresetName, false);
        dispatcher?.Invoke(() => WhiteBalances.Add(newPreset));
        // Assigning the field skips the setter's backup, HasChanged reset and name copy, so the
        // change is announced by hand.
        selectedWhiteBalanceValue = newPreset;
        RaisePropertyChanged(nameof(SelectedWhiteBalanceValue));
        await communicator.SendAsync($"{Tools.Add} {WhiteBalancePresetName}");
        // Adding mode ends only after the add command has been sent.
        IsAddingPreset = false;
    }

    private async Task SavePresetAsync()
    {
        if (HasChanged)
        {
            var presetName = WhiteBalancePresetName;
            // Sends the add command with the current name box text.
            await communicator.SendAsync($"{Tools.Add} {presetName}");
            // Selects the entry with that name; if there is none, FirstOrDefault yields null,
            // which the setter ignores.
            SelectedWhiteBalanceValue = WhiteBalances.FirstOrDefault(p => string.Equals(p.Item1, presetName));
            HasChanged = false;
        }
        else
        {
            var presetToDelete = SelectedWhiteBalanceValue;
            // When the name box still holds the selected name, the selection moves to the unknown
            // entry before the delete is sent. presetToDelete keeps the original entry.
            if (string.Equals(SelectedWhiteBalanceValue.Item1, WhiteBalancePresetName))
            {
                SelectedWhiteBalanceValue = defaultTuple;
                // Runs without waiting for its 250 ms delay.
                ModifyWhiteBalancePreset();
            }

            _ = communicator.SendAsync($"{Tools.Delete} {presetToDelete.Item1}");
        }
        // Both branches end by querying the camera so the preset lists are filled again; Update is
        // not awaited.
        Update();
    }
}
