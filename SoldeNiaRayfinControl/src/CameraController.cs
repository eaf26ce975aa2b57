/*
 * Keeps a view-model mirror of a remote camera's settings and telemetry, fed by text lines that
 * arrive from an ICommunicator. Each incoming "Name value" line is stored in the State dictionary
 * and, by reflection, written to the property of the same name. That property's setter may then
 * recompute dependent values such as recording availability, the shutter list or the still
 * estimate, or raise a temperature dialog. Commands do not change properties directly: they send a
 * "Name value" request, and the camera's reply sets the property. On connection the controller
 * asks for the shutter and exposure limits and then compares camera and app versions; on
 * disconnection it resets the connection-bound state.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using SoldeNia.Core.Models;
using SoldeNiaTools;
using SoldeNiaTools.Attributes;
using SoldeNiaTools.Communicators.Interfaces;
using SoldeNiaTools.Converters;
using SoldeNiaTools.Enums;
using SoldeNiaTools.Extensions;
using SoldeNiaTools.Extras;
using SoldeNiaTools.Extras.Messaging.Interfaces;
using SoldeNiaTools.Interfaces;
using SoldeNiaTools.Messaging.Interfaces;
using SoldeNiaTools.Messaging.Models;
using SoldeNiaTools.Models;
using SoldeNiaTools.Settings;
using SoldeNiaTools.Settings.Interfaces;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

public sealed partial class CameraController : ObservableObject, INotifier
{
	/// <summary>
	/// Carries every outbound request; its DataReceived, IsConnectedChanged and IsSendingChanged
	/// events are subscribed in the constructor.
	/// </summary>
	readonly ICommunicator communicator;

	readonly IDialogService dialogService;

	readonly IDispatcher dispatcher;

	/// <summary>
	/// Read once in the constructor and readonly afterwards; the tilt toggle, by contrast, is a
	/// settable property.
	/// </summary>
	readonly bool altimeterFeatureToggle;
	readonly bool dataManagementFeatureToggle;
	readonly bool depthFeatureToggle;
	readonly bool rollFeatureToggle;

	/// <summary>
	/// Filled only by an "ISOValues" line in OnDataReceived; the ISO up and down commands stay
	/// disabled while it is empty.
	/// </summary>
	readonly ObservableCollection<int> isoValues = new ObservableCollection<int>();
	/// <summary>
	/// Rebuilt by SetShutter each time MinShutter or MaxShutter actually changes.
	/// </summary>
	readonly ObservableCollection<Fraction> shutterSpeeds = new ObservableCollection<Fraction>();
	/// <summary>
	/// Holds the raw text last received for each name, including names that match no property.
	/// </summary>
	readonly ObservableDictionary<string, string> state = new ObservableDictionary<string, string>();

	string aeState;
	double altitude;
	float ambientTemp;
	string appVersion = string.Empty;
	int bitRate;
	bool canRecord;
	bool canTakePicture = true;
	float cpuTemp;
	RelayCommand getDataCmd;
	double depth;
	int exposureValue;
	double diskSpaceRemainingGB;
	bool hasAltitudeSensor;
	bool hasDepthSensor;
	bool hasRoll;
	bool hasTilt;
	string imageFormat;
	bool is4K;
	bool? isAutoExposure;
	bool? isBursting;
	int iso = 50;
	RelayCommand isoDownCmd;
	RelayCommand isoUpCmd;
	bool isPoweringDown;
	bool isRebooting;
	/// <summary>
	/// Starts as false rather than null, so recording counts as a known state until a disconnect or
	/// a reply says otherwise; null disables recording.
	/// </summary>
	bool? isRecording = false;
	bool isSaving;
	bool isSending;
	int jpegQuality;
	string jpegResolution;
	string lastPictureSaved;
	string lastVideoSaved;
	LensType lensType;
	int maxExposureValue;
	long maxShutter;
	int minExposureValue;
	long minShutter;
	/// <summary>
	/// Shared by AmbientTemp and CPUTemp, so only one temperature dialog is open at a time across
	/// both readings.
	/// </summary>
	bool isPromptingOverheating;
	VideoFormat preset;
	TimeSpan recordingDuration = TimeSpan.Zero;
	RelayCommand<string> recordToggleCmd;
	double roll;
	string romVersion = string.Empty;
	bool sdIsEnabled;
	RelayCommand<string> sendCmd;
	string serialAddress;
	RelayCommand<bool> setExposureCmd;
	TimeSpan shutdownTimeRemaining;
	RelayCommand shutterDownCmd;
	Fraction shutterSpeed;
	RelayCommand shutterSpeedCmd;
	RelayCommand shutterUpCmd;
	string stillsRemaining;
	double tilt;
	bool tiltFeatureToggle;
	string lastResponse = string.Empty;
	RelayCommand toggleBurstStillCmd;
	RelayCommand updateExposureValueCmd;
	RelayCommand updateIsoCmd;
	RelayCommand zoomCmd;
	double zoomLevel = 1d;
	/// <summary>
	/// Slowest first, from 1/1 s to 1/16000 s; SetShutter keeps only those that fall inside the
	/// camera's limits.
	/// </summary>
	static readonly int[] shutterDenominators = { 1, 2, 4, 8, 15, 30, 60, 125, 250, 500, 1000, 2000, 4000, 8000, 16000 };

	public CameraController(ICommunicator communicator, ISettingsService settings, string name,
			IDialogService dialogService, IHelpService helpService, IDispatcher dispatcher, FeatureToggler featureToggler)
	{
		this.communicator = communicator;
		this.dispatcher = dispatcher;
		// Dialog
		this.dialogService = dialogService;


		// Handlers are attached before the toggles are read; they only act once the communicator
		// raises its events.
		communicator.DataReceived += OnDataReceived;
		communicator.IsConnectedChanged += OnIsConnectedChanged;
		communicator.IsSendingChanged += OnIsSendingChanged;


		rollFeatureToggle = featureToggler.IsFeatureOn(StringTable.Lookup(-809712688));
		depthFeatureToggle = featureToggler.IsFeatureOn(StringTable.Lookup(-809713601));
		altimeterFeatureToggle = featureToggler.IsFeatureOn(StringTable.Lookup(-809713619));
		// Set through the property, unlike the other toggles, so a change notification is raised
		// here.
		TiltFeatureToggle = featureToggler.IsFeatureOn(StringTable.Lookup(-809713640));
		dataManagementFeatureToggle = featureToggler.IsFeatureOn(StringTable.Lookup(-809713657));
	}



	public event EventHandler<NotifyEventArgs> Notify;
	public string AEState
	{
		get => aeState;
		set => Set(nameof(AEState), ref aeState, value);
	}
	public bool AltimeterFeatureToggle
	{
		get => altimeterFeatureToggle;
	}
	public double Altitude
	{
		get => altitude;
		set => Set(nameof(Altitude), ref altitude, value);
	}
	public float AmbientTemp
	{
		get => ambientTemp;
		set
		{
			// The reading is rounded to whole degrees before storing, so 40.4 is stored as 40. The
			// dialog opens only when the stored value changes and reaches d.ThermalLimits().blc(),
			// so a repeated identical reading does not prompt again.
			if (Set(nameof(AmbientTemp), ref ambientTemp, (float)Convert.ToInt32(value)) && ambientTemp >= new d.ThermalLimits().blc() && !isPromptingOverheating)
			{
				// The flag is held while the dialog is up, so a reading handled meanwhile cannot
				// open a second warning.
				isPromptingOverheating = true;
				dialogService.ShowDialog($"Ambient temperature ({ambientTemp}C) indicates that it's too hot to operate. Please allow the camera to cool down.", "Temperature Warning", MessageBoxButton.OK);
				isPromptingOverheating = false;
			}
		}
	}
	public string AppVersion
	{
		get => appVersion;
		set => Set(nameof(AppVersion), ref appVersion, value);
	}
	public int BitRate
	{
		get => bitRate;
		set
		{
			// UpdateEstimates runs even when the value is unchanged, because Set's result is
			// ignored here.
			Set(nameof(BitRate), ref bitRate, value);
			UpdateEstimates();
		}
	}
	public bool CanRecord
	{
		get => canRecord;
		set => Set(nameof(CanRecord), ref canRecord, value);
	}
	public bool CanTakePicture
	{
		get => canTakePicture;
		set => Set(nameof(CanTakePicture), ref canTakePicture, value);
	}
	public float CPUTemp
	{
		get => cpuTemp;
		set
		{
			// CPU Temp is given to us in (likely) tenths of a degree
			if (Set(nameof(CPUTemp), ref cpuTemp, Convert.ToInt32(value) / 10f) && cpuTemp >= new d.ThermalLimits().ii1i1i1IIlll && !isPromptingOverheating)
			{
				isPromptingOverheating = true;
				// Only a Yes answer sends the looked-up command, and the send is not awaited;
				// example reading 655 gives 65.5 before the comparison with ii1i1i1IIlll.
				if (dialogService.ShowDialog($"CPU temperature ({CPUTemp}C) indicates it's too hot to operate. Please allow the camera to cool down. Do you wish to power it down?", "Temperature Warning", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
					communicator.SendAsync(StringTable.Lookup(-809713184));
				isPromptingOverheating = false;
			}
		}
	}
	public bool DataManagementFeatureToggle
	{
		get => dataManagementFeatureToggle;
	}
	public double Depth
	{
		get => depth;
		set => Set(nameof(Depth), ref depth, value);
	}
	public bool DepthFeatureToggle
	{
		get => depthFeatureToggle;
	}
	public double DiskSpaceRemainingGB
	{
		get => diskSpaceRemainingGB;
		set
		{
			Set(nameof(DiskSpaceRemainingGB), ref diskSpaceRemainingGB, value);
			UpdateEstimates();
		}
	}
	public int ExposureValue
	{
		get => exposureValue;
		set => Set(nameof(ExposureValue), ref exposureValue, value);
	}
	/// <summary>
	/// Reruns only the version comparison, not the settings request; the false argument is
	/// MvvmLight's keepTargetAlive flag, as in the other commands.
	/// </summary>
	public RelayCommand GetDataCmd => getDataCmd ?? (getDataCmd = new RelayCommand(async () => await CheckVersionAsync(), false));
	public bool HasAltitudeSensor
	{
		get => hasAltitudeSensor;
		set => Set(nameof(HasAltitudeSensor), ref hasAltitudeSensor, value);
	}
	public bool HasDepthSensor
	{
		get => hasDepthSensor;
		set => Set(nameof(HasDepthSensor), ref hasDepthSensor, value);
	}
	public bool HasRoll
	{
		get => hasRoll;
		set => Set(nameof(HasRoll), ref hasRoll, value);
	}
	public bool HasTilt
	{
		get => hasTilt;
		set => Set(nameof(HasTilt), ref hasTilt, value);
	}
	public string ImageFormat
	{
		get => imageFormat;
		set
		{
			if (Set(nameof(ImageFormat), ref imageFormat, value))
			{
				// Switching to RAW forces the zoom back to 1 and sends it; the argument given to
				// Execute is not used, because Zoom sends the ZoomLevel just set.
				if (value == "RAW")
				{
					ZoomLevel = 1;
					ZoomCmd.Execute(1);
				}
				UpdateEstimates();
			}
		}
	}
	public bool Is4K
	{
		get => is4K;
		private set
		{
			if (Set(nameof(Is4K), ref is4K, value))
			{
				// The recording rule: the recording state must be known, and in 4K burst must be
				// explicitly off, so a null burst state blocks recording in 4K. The same rule is
				// repeated in IsBursting and IsRecording.
				CanRecord = IsRecording != null && (!Is4K || IsBursting == false);
			}
		}
	}
	public bool? IsAutoExposure
	{
		get => isAutoExposure;
		set => Set(nameof(IsAutoExposure), ref isAutoExposure, value);
	}
	public bool? IsBursting
	{
		get => isBursting;
		set
		{
			// The change result is ignored, so CanRecord is recomputed even when the value
			// repeats; true also re-enables taking pictures.
			_ = Set(nameof(IsBursting), ref isBursting, value);
			if (value == true)
			{
				CanTakePicture = true;
			}
			CanRecord = IsRecording != null && (!Is4K || IsBursting == false);
		}
	}
	public int ISO
	{
		get => iso;
		set => Set(nameof(ISO), ref iso, value);
	}
	/// <summary>
	/// Both ISO steps are enabled only once the camera has sent its ISO list.
	/// </summary>
	public RelayCommand ISODownCmd => isoDownCmd ?? (isoDownCmd = new RelayCommand(() => DecreaseIso(), () => isoValues.Any(), false));
	public RelayCommand ISOUpCmd => isoUpCmd ?? (isoUpCmd = new RelayCommand(() => IncreaseIso(), () => isoValues.Any(), false));
	public ObservableCollection<int> ISOValues => isoValues;
	public bool IsPoweringDown
	{
		get => isPoweringDown;
		set => Set(nameof(IsPoweringDown), ref isPoweringDown, value);
	}
	public bool IsRebooting
	{
		get => isRebooting;
		set => Set(nameof(IsRebooting), ref isRebooting, value);
	}
	public bool? IsRecording
	{
		get => isRecording;
		set
		{
			if (Set(nameof(IsRecording), ref isRecording, value))
			{
				// Null means the recording state is unknown, which disables recording whatever the
				// other flags are.
				if (value == null)
				{
					CanRecord = false;
				}
				else
				{
					CanRecord = !Is4K || IsBursting == false;
				}
			}
		}
	}
	public bool IsSaving
	{
		get => isSaving;
		set => Set(nameof(IsSaving), ref isSaving, value);
	}
	public bool IsSending
	{
		get => isSending;
		// Uses the Set overload that takes the caller's member name, so the notification still
		// names IsSending.
		set => Set(ref isSending, value);
	}
	public int JPEGQuality
	{
		get => jpegQuality;
		set
		{
			Set(nameof(JPEGQuality), ref jpegQuality, value);
			UpdateEstimates();
		}
	}
	public string JPEGResolution
	{
		get => jpegResolution;
		set
		{
			Set(nameof(JPEGResolution), ref jpegResolution, value);
			UpdateEstimates();
		}
	}
	public string LastPictureSaved
	{
		get => lastPictureSaved;
		set => Set(nameof(LastPictureSaved), ref lastPictureSaved, value);
	}
	public string LastVideoSaved
	{
		get => lastVideoSaved;
		set => Set(nameof(LastVideoSaved), ref lastVideoSaved, value);
	}
	/// <summary>
	/// OnDataReceived reads this attribute to turn the camera's text into a LensType instead of
	/// using Convert.ChangeType.
	/// </summary>
	[Converter(typeof(StringToLensType))]
	public LensType LensType
	{
		get => lensType;
		set => Set(nameof(LensType), ref lensType, value);
	}
	public int MaxExposureValue
	{
		get => maxExposureValue;
		set => Set(nameof(MaxExposureValue), ref maxExposureValue, value);
	}
	public long MaxShutter
	{
		get => maxShutter;
		set
		{
			if (Set(nameof(MaxShutter), ref maxShutter, value))
			{
				// The list is rebuilt only when the limit really changed, so repeated replies cost
				// nothing.
				SetShutter();
			}
		}
	}
	public int MinExposureValue
	{
		get => minExposureValue;
		set => Set(nameof(MinExposureValue), ref minExposureValue, value);
	}
	public long MinShutter
	{
		get => minShutter;
		set
		{
			if (Set(nameof(MinShutter), ref minShutter, value))
			{
				SetShutter();
			}
		}
	}
	[Converter(typeof(StringToVideoFormat))]
	[PropertyConverter(typeof(StringToVideoFormat))]
	public VideoFormat Preset
	{
		get => preset;
		set
		{
			_ = Set(nameof(Preset), ref preset, value);
			// The UHD4K preset counts as 4K, and any other preset clears Is4K.
			// This runs even when the preset did not change.
			Is4K = value == VideoFormat.UHD4K;
		}
	}
	[Converter(typeof(StringToTimeSpan))]
	public TimeSpan RecordingDuration
	{
		get => recordingDuration;
		set => Set(nameof(RecordingDuration), ref recordingDuration, value);
	}
	public RelayCommand<string> RecordToggleCmd => recordToggleCmd ?? (recordToggleCmd = new RelayCommand<string>(ToggleRecord, false));
	public double Roll
	{
		get => roll;
		set => Set(nameof(Roll), ref roll, value);
	}
	public bool RollFeatureToggle
	{
		get => rollFeatureToggle;
	}
	public string RomVersion
	{
		get => romVersion;
		set => Set(nameof(RomVersion), ref romVersion, value);
	}
	public bool SDIsEnabled
	{
		get => sdIsEnabled;
		set => Set(nameof(SDIsEnabled), ref sdIsEnabled, value);
	}
	public RelayCommand<string> SendCmd => sendCmd ?? (sendCmd = new RelayCommand<string>(SendCommand, false));
	public string SerialAddress
	{
		get => serialAddress;
		set => Set(nameof(SerialAddress), ref serialAddress, value);
	}
	public RelayCommand<bool> SetExposureCmd => setExposureCmd ?? (setExposureCmd = new RelayCommand<bool>(SetExposure, false));
	[Converter(typeof(StringToTimeSpan))]
	public TimeSpan ShutdownTimeRemaining
	{
		get => shutdownTimeRemaining;
		set => Set(nameof(ShutdownTimeRemaining), ref shutdownTimeRemaining, value);
	}
	public RelayCommand ShutterDownCmd => shutterDownCmd ?? (shutterDownCmd = new RelayCommand(() => DecreaseShutter(), () => shutterSpeeds.Any(), false));
	/// <summary>
	/// Incoming text is converted from nanoseconds into a Fraction before reaching the setter.
	/// </summary>
	[Converter(typeof(FractionToNanoSeconds))]
	public Fraction ShutterSpeed
	{
		get => shutterSpeed;
		set
		{
			// Values that arrive before the shutter list is built are dropped, although State
			// still holds their raw text.
			if (ShutterSpeeds == null || ShutterSpeeds.Count == 0) return;
			// The value snaps to the nearest allowed denominator and is stored as 1/denominator,
			// so 1/120 becomes 1/125 and any other numerator is lost.
			var nearestValue = ShutterSpeeds.Select(fraction => fraction.Denominator).Nearest(value.Denominator);
			_ = Set(nameof(ShutterSpeed), ref shutterSpeed, new Fraction(1, nearestValue));
		}
	}
	public RelayCommand ShutterSpeedCmd => shutterSpeedCmd ?? (shutterSpeedCmd = new RelayCommand(() => UpdateShutterSpeed(), () => shutterSpeeds.Any(), false));
	public ObservableCollection<Fraction> ShutterSpeeds => shutterSpeeds;
	public RelayCommand ShutterUpCmd => shutterUpCmd ?? (shutterUpCmd = new RelayCommand(() => IncreaseShutter(), () => shutterSpeeds.Any(), false));
	public ObservableDictionary<string, string> State => state;
	public string StillsRemaining
	{
		get => stillsRemaining;
		set => Set(nameof(StillsRemaining), ref stillsRemaining, value);
	}
	public double Tilt
	{
		get => tilt;
		set => Set(nameof(Tilt), ref tilt, value);
	}
	public bool TiltFeatureToggle
	{
		get => tiltFeatureToggle;
		set => Set(nameof(TiltFeatureToggle), ref tiltFeatureToggle, value);
	}
	public RelayCommand ToggleBurstStillCmd => toggleBurstStillCmd ?? (toggleBurstStillCmd = new RelayCommand(ToggleBurstStill, false));
	public RelayCommand UpdateExposureValueCmd => updateExposureValueCmd ?? (updateExposureValueCmd = new RelayCommand(() => UpdateExposureValue(), () => SDIsEnabled, false));
	public RelayCommand UpdateIsoCmd => updateIsoCmd ?? (updateIsoCmd = new RelayCommand(() => UpdateIso(), () => SDIsEnabled, false));
	public RelayCommand ZoomCmd => zoomCmd ?? (zoomCmd = new RelayCommand(Zoom, false));
	public double ZoomLevel
	{
		get => zoomLevel;
		// Clamped to the range 1 to 10, so 12 becomes 10 and 0.5 becomes 1.
		set => Set(nameof(ZoomLevel), ref zoomLevel, value.Clamp(1, 10));
	}

	/// <summary>
	/// When isConnected is false, cached camera state is cleared and the method returns without
	/// querying the camera. Only a true value asks for settings and then compares versions, in that
	/// order, so the version fields reflect the camera that just connected.
	/// </summary>
	async void OnIsConnectedChanged(object sender, bool isConnected)
	{
		// A disconnect leaves recording off, auto exposure unknown and empty versions, so the next
		// connection compares versions afresh.
		if (!isConnected)
		{
			IsRecording = false;
			IsAutoExposure = null;
			IsPoweringDown = false;
			IsRebooting = false;
			AppVersion = string.Empty;
			RomVersion = string.Empty;
			return;
		}
		// Settings are requested before the version check; the version fields themselves are only
		// filled when the camera's replies arrive.
		await RequestSettingsAsync();
		await CheckVersionAsync();
	}

	async Task CheckVersionAsync()
	{
		// The comparison runs only when app-side and camera-side versions are both known and at
		// least one of them differs.
		if (d.AppInfo.GetAppVersion() != string.Empty || d.AppInfo.RomVersion != string.Empty)
		{
			if (!string.IsNullOrEmpty(AppVersion) && !string.IsNullOrEmpty(RomVersion))
			{
				if (AppVersion != d.AppInfo.GetAppVersion() || RomVersion != d.AppInfo.RomVersion)
				{
					// Picks the first "d.d.d.d" run, plus up to four more digits, out of the
					// camera's ROM text, so "ROM v1.2.3.45678-x" gives "1.2.3.45678"; with no
					// match the whole text is parsed.
					Match match = Regex.Match(RomVersion, @"((\d)\.(\d)\.(\d)\.(\d)\d{0,4})");
					// Parse results are discarded; the null checks below treat a version left null
					// as unknown.
					_ = SoldeNiaVersion.TryParse(AppVersion, out SoldeNiaVersion cameraSoftwareVersion);
					_ = SoldeNiaVersion.TryParse(d.AppInfo.GetAppVersion(), out SoldeNiaVersion appVersion);
					_ = SoldeNiaVersion.TryParse(match.Success ? match.Value : RomVersion, out SoldeNiaVersion cameraRomVersion);
					_ = SoldeNiaVersion.TryParse(d.AppInfo.RomVersion, out SoldeNiaVersion appRomVersion);
					// A build that expects the legacy ROM 1.0.9 uses its own OK-only prompts
					// instead of the branches below.
					if (d.AppInfo.RomVersion == "1.0.9")
					{
						PromptUpdateLegacyCameraRom(cameraSoftwareVersion, cameraRomVersion, appVersion, appRomVersion);
					}
					else if (cameraSoftwareVersion == null || cameraRomVersion == null || appVersion > cameraSoftwareVersion ||
							appRomVersion > cameraRomVersion)
					{
						// Without an Ethernet address the prompt gives manual download
						// instructions; with one, it offers to open the camera's own address in
						// the browser.
						IPAddress ethIPAddress = (communicator.Address as EthernetAddress)?.Address;
						if (ethIPAddress == null)
						{
							if (dialogService.ShowDialog("To update your Subsea Rayfin camera:\n" +
												"1. Download the SoldeNia firmware update from Deepwater Imaging's website.\n" +
												"2. Follow the instructions to scp the update into the root directory of the camera. Camera's IP Address: 192.168.1.55.\n" + "3. Update process might take up to 3-5 minutes.\n" +
												"Would you like to be taken to Deepwater Imaging's website?", "An update is available",
									MessageBoxButton.YesNo) == MessageBoxResult.Yes)
							{
								_ = Process.Start("explorer", "https://cameras.deepwater.example/customer-area/");
							}
						}
						else if (dialogService.ShowDialog("To update your Subsea Rayfin camera:\n" +
												"1. Navigate to the camera's address to download the latest firmware from the camera, OR follow Deepwater Imaging's instructions for a manual update.\n" + "2. Update process might take up to 3-5 minutes.\n" +
									"Would you like to be taken to this address in your web browser now?", "An update is available",
									MessageBoxButton.YesNo) == MessageBoxResult.Yes)
						{
							_ = Process.Start("explorer", $"http://{ethIPAddress}");
						}
					}
					else if (appRomVersion < cameraRomVersion || appVersion < cameraSoftwareVersion)
					{
						// Reached only when neither camera version is older or unknown; the
						// looked-up file name is shown in the prompt and appended to the page that
						// is opened.
						string apiRequestedFileName = StringTable.Lookup(-809712968);
						if (dialogService.ShowDialog($"The SoldeNia control software has moved on and you're running software newer than your camera.\n" +
								$"Would you like to be redirected to instructions on how to update the camera and its firmware {apiRequestedFileName}?", "An update is available",
								MessageBoxButton.YesNo) == MessageBoxResult.Yes)
						{
							_ = Process.Start(new ProcessStartInfo("explorer", $"https://cameras.deepwater.example/customer-area/{apiRequestedFileName}") { CreateNoWindow = true });
						}
					}
				}
			}
		}
	}

	async Task RequestSettingsAsync()
	{
		// The bare property names act as queries, and sending them one after another keeps this
		// order; each reply comes back through OnDataReceived, so every limit change rebuilds the
		// shutter list.
		await communicator.SendAsync(nameof(MinShutter));
		await communicator.SendAsync(nameof(MaxShutter));
		await communicator.SendAsync(StringTable.Lookup(-809712754));
		await communicator.SendAsync(nameof(MinExposureValue));
		await communicator.SendAsync(nameof(MaxExposureValue));
	}

	async Task SendCommandAsync()
	{
		// Sends a single looked-up command and awaits only its sending.
		await communicator.SendAsync(StringTable.Lookup(-809710592));
	}

	/// <summary>
	/// A camera line "Name value" goes into State, and into the property of that name through the converter
	/// that its attribute names; the ISO list comes as "ISOValues 100,200,400".
	/// </summary>
	void OnDataReceived(object sender, NotifyEventArgs e)
	{
		// Kept for every line, even one that carries no value.
		lastResponse = e.Message;
		// The line is split at its first space only, so a value may contain spaces;
		// "JPEGResolution 4000x3000" gives the name and "4000x3000".
		var words = e.Message.Split(new[] { ' ' }, 2);
		// A line with a single word changes nothing except lastResponse.
		if (words.Length < 2)
			return;
		// Updates run through the dispatcher so that bound collections and properties change on
		// its thread.
		dispatcher.Invoke(() =>
		{
			State[words[0]] = words[1];
			if (words[0] == nameof(ISOValues))
			{
				isoValues.Clear();
				// A non-numeric entry makes int.Parse throw, leaving the list cleared and partly
				// refilled.
				foreach (var value in words[1].Split(','))
					isoValues.Add(int.Parse(value));
				return;
			}
			// Only an exact, case-sensitive public property name matches; properties without a
			// setter, such as the feature toggles, are skipped.
			var property = GetType().GetProperty(words[0]);
			if (property?.CanWrite != true)
				return;
			// A converter is created for each line. Without one, ChangeType parses with the
			// invariant culture, so "Depth 12.5" gives 12.5 in any locale, and a bool? property is
			// parsed as bool.
			var converter = property.GetCustomAttribute<ConverterAttribute>();
			property.SetValue(this, converter != null
				? ((IConverter)Activator.CreateInstance(converter.Converter)).Convert(words[1])
				: Convert.ChangeType(words[1], Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, CultureInfo.InvariantCulture));
		});
	}

	void OnIsSendingChanged(object sender, bool isSending) => IsSending = isSending;

	/// <summary>
	/// The stills that fit in the free disk space: a RAW still takes 2 bytes a pixel, a JPEG 3 bytes a pixel
	/// scaled by its quality and packed tenfold. Left as it is until the resolution ("4000x3000") is known.
	/// </summary>
	void UpdateEstimates()
	{
		// A null resolution counts as empty, so the estimate is left unchanged until a "WxH" value
		// arrives.
		var size = (JPEGResolution ?? string.Empty).Split('x');
		if (size.Length != 2 || !int.TryParse(size[0], out var width) || !int.TryParse(size[1], out var height))
			return;
		// Example: 4000x3000 JPEG at quality 90 gives 4000*3000*3*90/100/10 = 3,240,000 bytes,
		// while RAW gives 24,000,000 bytes.
		var bytesPerStill = ImageFormat == "RAW" ? width * height * 2d : width * height * 3d * JPEGQuality / 100 / 10;
		// Example: 32 GB free gives 32e9/3,240,000 ≈ 9876.5, truncated by the cast to 9876 stills.
		StillsRemaining = ((long)(DiskSpaceRemainingGB * 1e9 / bytesPerStill)).ToString();
	}

	/// <summary>
	/// The standard shutter speeds, slowest first, whose exposure in nanoseconds lies between MinShutter and
	/// MaxShutter.
	/// </summary>
	void SetShutter()
	{
		// Between the MinShutter and MaxShutter replies, the list is filtered against whichever
		// limit is still stale, and each change rebuilds it.
		shutterSpeeds.Clear();
		foreach (var shutter in shutterDenominators.Select(denominator => new Fraction(1, denominator)))
		{
			var nanoSeconds = FractionToNanoSeconds.ToNanoSeconds(shutter);
			if (nanoSeconds >= MinShutter && nanoSeconds <= MaxShutter)
				shutterSpeeds.Add(shutter);
		}
	}

	/// <summary>
	/// The entry next to the one at index, in the direction of step, staying at the list's ends; an entry not
	/// in the list (index -1) steps to the first.
	/// </summary>
	static T Neighbour<T>(IList<T> values, int index, int step) => values[(index + step).Clamp(0, values.Count - 1)];

	// Each command tells the camera; the camera's answer sets the property.
	void IncreaseIso() => communicator.SendAsync($"{nameof(ISO)} {Neighbour(isoValues, isoValues.IndexOf(ISO), 1)}");
	/// <summary>
	/// Example: with values 100,200,400 and ISO 200, this sends "ISO 100". With the starting ISO of
	/// 50, which is not in the list, the index is -1, so up sends 100 and down clamps to 100.
	/// </summary>
	void DecreaseIso() => communicator.SendAsync($"{nameof(ISO)} {Neighbour(isoValues, isoValues.IndexOf(ISO), -1)}");
	void UpdateIso() => communicator.SendAsync($"{nameof(ISO)} {ISO}");
	void IncreaseShutter() => SendShutter(Neighbour(shutterSpeeds, ShutterIndex, 1));
	void DecreaseShutter() => SendShutter(Neighbour(shutterSpeeds, ShutterIndex, -1));
	/// <summary>
	/// Matched by denominator only; the result is -1 when there is no current speed or it is not in
	/// the list, so both steps then land on the first entry.
	/// </summary>
	int ShutterIndex => shutterSpeeds.ToList().FindIndex(shutter => shutter.Denominator == ShutterSpeed?.Denominator);
	void UpdateShutterSpeed() => SendShutter(ShutterSpeed);
	/// <summary>
	/// The camera takes the shutter as nanoseconds, the same unit that FractionToNanoSeconds turns
	/// back into a Fraction on reply.
	/// </summary>
	void SendShutter(Fraction shutter) => communicator.SendAsync($"{nameof(ShutterSpeed)} {FractionToNanoSeconds.ToNanoSeconds(shutter)}");
	/// <summary>
	/// A bool formats as "True" or "False", the form ChangeType parses back when the reply arrives.
	/// </summary>
	void SetExposure(bool isAuto) => communicator.SendAsync($"{nameof(IsAutoExposure)} {isAuto}");
	void UpdateExposureValue() => communicator.SendAsync($"{nameof(ExposureValue)} {ExposureValue}");
	/// <summary>
	/// The parameter is ignored; an unknown (null) recording state sends True, asking to start.
	/// </summary>
	void ToggleRecord(string parameter) => communicator.SendAsync($"{nameof(IsRecording)} {IsRecording != true}");
	void ToggleBurstStill() => communicator.SendAsync($"{nameof(IsBursting)} {IsBursting != true}");
	/// <summary>
	/// The invariant format keeps a decimal point in values like 1.5 whatever the local culture.
	/// </summary>
	void Zoom() => communicator.SendAsync(FormattableString.Invariant($"{nameof(ZoomLevel)} {ZoomLevel}"));
	void SendCommand(string command) => communicator.SendAsync(command);

	/// <summary>
	/// For a build that expects the legacy ROM 1.0.9: a camera whose ROM is older, or unknown, is asked to update
	/// its ROM first; else a camera whose software is older, or unknown, is asked to update its software.
	/// </summary>
	void PromptUpdateLegacyCameraRom(SoldeNiaVersion cameraSoftwareVersion, SoldeNiaVersion cameraRomVersion, SoldeNiaVersion appVersion, SoldeNiaVersion appRomVersion)
	{
		// An unknown camera ROM counts as older; the software prompt is reached only when the ROM
		// is new enough, so the ROM update is always asked for first.
		if (cameraRomVersion == null || cameraRomVersion < appRomVersion)
			dialogService.ShowDialog($"The camera's ROM ({RomVersion}) is older than {appRomVersion}. Please update the camera's ROM before its software.", "An update is available", MessageBoxButton.OK);
		else if (cameraSoftwareVersion == null || cameraSoftwareVersion < appVersion)
			dialogService.ShowDialog($"The camera's software ({AppVersion}) is older than {appVersion}. Please update the camera.", "An update is available", MessageBoxButton.OK);
	}
}
