using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel.Logging;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using Crestron.SimplSharp.CrestronIO;
using System.Security.Cryptography;
using System.Text;

namespace GenericUITileV2
{
    class GenericUITileV2Entity : ReflectedAttributeDriverEntity
    {
        // Surfaced in place of Status/Icon while the tile is not active (not licensed and the
        // trial has lapsed).
        private const string UnlicensedStatus = "Unlicensed";
        private const string UnlicensedIcon = "icAlertRegular";

        // HMAC key used to derive the expected license key from this unit's MAC address
        // (see GenerateUserFriendlyLicense / VerifyLicenseKey).
        private const string LicenseSecret = "LICENSE_SECRET_PLACEHOLDER";

        // ----- Tile configuration (user driver properties) -----
        // Defaults applied until the first configuration apply lands.
        private string _mainPageTitle = "Generic Device";
        private string _onStatus   = "On";
        private string _offStatus  = "Off";
        private string _onIcon     = "icGenericDeviceOn";
        private string _offIcon    = "icGenericDeviceOff";
        private bool   _showInHome = true;
        private bool   _showInRoom = true;

        // The tile UI XML with the volatile settings applied, held in a cached property instance
        // that is overwritten on change.
        private readonly CachedPropertyInstance _uiDefinitionProperty;

        // On/off state, optionally persisted across restarts.
        private volatile bool _deviceState;
        private readonly object _stateLock = new object();
        private bool _persistState = true;

        // True once the first configuration apply has run.
        private bool _initialized;

        // State file (NVRAM); see LoadDeviceState / SaveDeviceState.
        private readonly string _dataDir;
        private readonly string _driverId;
        private const string NvramDir       = "/nvram";
        private const string StateFilePrefix = "GenericUITileV2_";
        private const string StateFileSuffix = "_State.txt";

        // ----- License / trial -----
        // A license key typed in the driver's configuration (LicenseKey) is verified on-device
        // against this unit's MAC. Trial: 2 hours, restarted on each configuration apply while
        // unlicensed.
        private string _licenseKey = "";
        private bool   _isLicensed;
        private bool   _isTrialActive = true;
        private const long TrialMilliseconds = 7200000L;
        private readonly object _trialLock = new object();
        private Timer  _trialTimer;

        private bool _programmablesRegistered;

        private static void DiagError(string msg)
        {
            try { Crestron.SimplSharp.ErrorLog.Error("GenericUITileV2: " + msg); } catch { }
        }

        public GenericUITileV2Entity(DriverControllerCreationArgs args, DriverImplementationResources resources) : base("$root")
        {
            _dataDir  = args.DriverDataDirectoryPath;
            _driverId = args.DriverId;
            try
            {
            var configurationControllerArgs = DataDrivenConfigurationControllerArgs.FromResources(args, resources, rootEntityId: "$root");

            // Construct and store a DelegateDataDrivenConfigurationController that dispatches received
            // configuration item values to this instance's ApplyConfigurationItems method.
            ConfigurationController = new DelegateDataDrivenConfigurationController(
                                          configurationControllerArgs,
                                          applyConfigurationItemValuesFunc: ApplyConfigurationItems);

            // ----- Tile UI definition -----
            // The base tile XML is loaded from the driver data directory, the volatile settings are
            // applied to it, and the result is exposed as the "extension:uiDefinition" property.
            var uiDefinitionProperty = UiDefinitionProperty.LoadFromDirectoryIfExists(
                                           args.DriverDataDirectoryPath,
                                           resources.InitLogger);
            if (uiDefinitionProperty != null)
            {
                var baseValue = uiDefinitionProperty.GetValue(null, null);
                _baseUiXml = baseValue.HasValue ? baseValue.Value.GetValue<string>() : null;
                _uiDefinitionProperty = new CachedPropertyInstance(uiDefinitionProperty.Definition,
                    uiDefinitionProperty.Metadata) { Value = new DriverEntityValue(BuildUiXml()) };
                AddProperty(_uiDefinitionProperty, "extension:uiDefinition", _uiDefinitionProperty);
            }
            else
            {
                // Without the UiDefinition property the tile UI is absent - surface it in the
                // error log rather than failing silently.
                DiagError("UiDefinition NOT FOUND in data dir '" + (_dataDir ?? "<null>") + "' - tile UI will be missing");
            }

            // Extension command executors.
            var doCommandExecutor = new ExtensionDoCommandExecutor(GetCommand, resources.Logger);
            AddCommand(this, "extension:doCommand", doCommandExecutor);
            var setPropertyValueExecutor = new ExtensionSetPropertyValueExecutor(GetCommand, resources.Logger);
            AddCommand(this, "extension:setPropertyValue", setPropertyValueExecutor);

            // ----- Programmables -----
            //   events  -> DeviceOn / DeviceOff
            //   commands-> SetState On/Off, SetState Toggle, Trigger On/Off, Trigger Toggle
            RegisterProgrammables();
            }
            catch (Exception ex)
            {
                // Log the actual type + message + stack so a constructor failure is diagnosable.
                DiagError("ctor FAILED: " + ex.GetType().Name + ": " + ex.Message + " | " + ex.StackTrace);
                // Rethrowing keeps the creation failure visible to the runtime after it is logged.
                throw;
            }
        }

        internal DataDrivenConfigurationController ConfigurationController { get; }

        // Release the driver-owned NVRAM state file when the driver is removed.
        public override void Dispose()
        {
            StopTrialTimer();
            // Removing the driver deletes the saved state, so a re-added instance with the same id
            // starts as off.
            DeleteStateFile();
            base.Dispose();
        }

        // ----- UI-facing properties (the tile's status text and icon) -----
        [EntityProperty(Id = "status")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Status
        {
            get
            {
                // While inactive, the configured texts and icons are hidden regardless of the
                // on/off state.
                if (!IsActive()) return UnlicensedStatus;
                return _deviceState ? _onStatus : _offStatus;
            }
        }

        [EntityProperty(Id = "icon")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string Icon
        {
            get
            {
                if (!IsActive()) return UnlicensedIcon;
                return _deviceState ? _onIcon : _offIcon;
            }
        }

        // The configured tile title.
        [EntityProperty(Id = "mainPageTitle")]
        [EntityPropertyMetadata(ExtensionUiProperty = true)]
        public string MainPageTitle => _mainPageTitle;

        // ----- Tile tap action -----
        // The tile's tap action invokes this command with no arguments.
        [EntityCommand(Id = "toggleTile")]
        public void ToggleTile()
        {
            if (!IsActive()) return;
            // Tapping the tile raises the event for the opposite of the current state but does not
            // flip the state itself.
            TriggerDeviceOnOff(!_deviceState);
        }

        [EntityCommand(Id = "toggleButton")]
        public void ToggleButton()
        {
            if (!IsActive()) return;
            TriggerDeviceOnOff(!_deviceState);
        }

        // ----- Programmables (events + commands that surface in Programs) -----
        // The names given here include the device's display name (mainPageTitle) so each instance
        // is distinguishable when picked in a program.
        private void RegisterProgrammables()
        {
            // An empty title falls back to "Device" so the Programs names never start with a
            // blank.
            string deviceName = string.IsNullOrEmpty(_mainPageTitle) ? "Device" : _mainPageTitle;

            // Events
            AddEventNamed("deviceOn",  deviceName + " On");
            AddEventNamed("deviceOff", deviceName + " Off");

            // Commands
            AddCommandNamed("setStateOnOff",       deviceName + " Set State",
                            hasBoolParam: true,  action: state =>    { if (IsActive()) SetDeviceStateOnOff(state); });
            AddCommandNamed("setStateToggle",      deviceName + " Set State Toggle",
                            hasBoolParam: false, action: _ =>        { if (IsActive()) SetDeviceStateToggle(); });
            AddCommandNamed("triggerDeviceOnOff",  deviceName + " Trigger",
                            hasBoolParam: true,  action: trigger =>  { if (IsActive()) TriggerDeviceOnOff(trigger); });
            AddCommandNamed("triggerDeviceToggle", deviceName + " Trigger Toggle",
                            hasBoolParam: false, action: _ =>        { if (IsActive()) TriggerDeviceOnOff(!_deviceState); });

            _programmablesRegistered = true;
        }

        // An event with no parameters, named by its friendly name. Replaces any earlier registration
        // with the same id.
        private void AddEventNamed(string id, string friendlyName)
        {
            try
            {
                // The runtime rejects a duplicate id, so on re-registration after a title change
                // the old entry is removed first. On the first call nothing exists yet to remove.
                if (_programmablesRegistered) RemoveEvent(id);
                var definition = new DriverEntityEventDefinition(
                    new Dictionary<string, DriverEntityPropertyDefinition>(), new DriverEntityLocalizedString(friendlyName));
                var metadata = new DriverEntityEventMetadata(visualizerVisible: true);
                AddEvent(this, id, new ManuallyRaisedEventInstance(id, definition, metadata));
            }
            catch (Exception ex) { DiagError("AddEventNamed(" + id + ") FAILED: " + ex.Message); }
        }

        // A command named by its friendly name. When hasBoolParam is true it takes one required bool
        // parameter ("state"); when false it takes none. The action receives the bool (false when
        // there is no parameter).
        private void AddCommandNamed(string id, string friendlyName, bool hasBoolParam, Action<bool> action)
        {
            try
            {
                if (_programmablesRegistered) RemoveCommand(id);
                var parameters = new Dictionary<string, DriverEntityParameterDefinition>();
                string[] requiredParams;
                if (hasBoolParam)
                {
                    var boolType = new DriverEntityTypeDefinition(DriverEntityValueType.Bool);
                    parameters["state"] = new DriverEntityParameterDefinition(new DriverEntityLocalizedString("State"), null, boolType, null, null, null, null, isOptional: false, isEntityReference: false);
                    requiredParams = new[] { "state" };
                }
                else
                {
                    requiredParams = new string[0];
                }
                var definition = new DriverEntityCommandDefinition(parameters, null, null, new DriverEntityLocalizedString(friendlyName));
                var commandMetadata = new DriverEntityCommandMetadata(true, false);
                var executeMethod = new DelegateCommandInstance.ExecuteMethod(
                    (commandId, instance, cmdArgs, typeLookup, resultCallback) =>
                    {
                        bool state = false;
                        // A missing or null "state" argument runs the action with false rather
                        // than failing.
                        if (hasBoolParam && cmdArgs != null && cmdArgs.TryGetValue("state", out DriverEntityValue v))
                            state = v.GetValue<bool>();
                        action(state);
                        // The result is sent after the action runs, whether or not the action did
                        // anything while inactive.
                        resultCallback?.Invoke(new DriverEntityCommandResult(false, null));
                    });
                AddCommand(this, id, new DelegateCommandInstance(id, definition, commandMetadata, executeMethod, requiredParams));
            }
            catch (Exception ex) { DiagError("AddCommandNamed(" + id + ") FAILED: " + ex.Message); }
        }

        // ----- Trigger / set-state actions -----
        // Raise the DeviceOn/DeviceOff event from the runtime.
        private void TriggerDeviceOnOff(bool state)
        {
            string eventName = state ? "deviceOn" : "deviceOff";
            try
            {
                // Trigger only raises the event and never changes _deviceState, the tile status or
                // the saved state. Program logic decides what the event means.
                RaiseEntityEvent(new DriverEntityEvent(eventName));
            }
            catch (Exception ex)
            {
                DiagError("TriggerDeviceOnOff(" + state + ") FAILED: " + ex.Message);
            }
        }

        private void SetDeviceStateOnOff(bool state)
        {
            // The lock keeps the write ordered against SetDeviceStateToggle's read-modify-write.
            // The save runs under it too, so the saved state is always the last one written.
            lock (_stateLock)
            {
                _deviceState = state;
                if (_persistState) SaveDeviceState(state);
            }
            PushState();
        }

        private void SetDeviceStateToggle()
        {
            bool state;
            lock (_stateLock)
            {
                // Read and flip happen under one lock so two concurrent toggles cannot both read
                // the same old value.
                _deviceState = !_deviceState;
                state = _deviceState;
                if (_persistState) SaveDeviceState(state);
            }
            PushState();
        }

        // Push the status and icon after a state change.
        private void PushState()
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                NotifyPropertyChanged("status", new DriverEntityValue(Status));
                NotifyPropertyChanged("icon",   new DriverEntityValue(Icon));
            }
        }

        // Push every facet (title / status / icon) when the tile settings change.
        private void PushAll()
        {
            using (PropertyChangeTracker.StartBatchedUpdate())
            {
                NotifyPropertyChanged("mainPageTitle", new DriverEntityValue(_mainPageTitle));
                PushState();
            }
        }

        // The base tile UI XML as loaded from the driver data directory. The tile XML is rebuilt
        // from it on every apply.
        private readonly string _baseUiXml;

        // Build the tile UI XML with the visibility settings applied (showinhomepage /
        // showinroompage). Returns the base document unchanged if it is empty, has no <tile>
        // element, or cannot be parsed.
        private string BuildUiXml()
        {
            // With no base XML, null or empty is returned, and RefreshUiDefinition then leaves the
            // property unchanged.
            if (string.IsNullOrEmpty(_baseUiXml)) return _baseUiXml;

            try
            {
                var doc = Crestron.SimplSharp.CrestronXmlLinq.XDocument.Parse(_baseUiXml);
                var tile = doc.Descendants("tile").FirstOrDefault();
                if (tile == null)
                {
                    DiagError("BuildUiXml: no <tile> element in UI XML");
                    return _baseUiXml;
                }

                // Only attributes already present in the base XML are rewritten, never added.
                // Their values use the "#true"/"#false" form.
                var showInHome = tile.Attribute("showinhomepage"); if (showInHome != null) showInHome.SetValue(_showInHome ? "#true" : "#false");
                var showInRoom = tile.Attribute("showinroompage"); if (showInRoom != null) showInRoom.SetValue(_showInRoom ? "#true" : "#false");

                // Serialize and prepend the <?xml?> declaration borrowed from the base document.
                return WithSourceDeclaration(doc.ToString());
            }
            catch (Exception ex)
            {
                DiagError("BuildUiXml FAILED: " + ex.Message);
                return _baseUiXml;
            }
        }

        // Prepend the source XML's declaration if present, otherwise emit no declaration.
        private string WithSourceDeclaration(string body)
        {
            if (string.IsNullOrEmpty(body)) return body;
            // XDocument.ToString normally omits the declaration; any declaration that does appear
            // is stripped so it is not doubled.
            string trimmed = body.TrimStart();
            if (trimmed.StartsWith("<?xml", StringComparison.Ordinal))
            {
                int endPi = trimmed.IndexOf("?>", StringComparison.Ordinal);
                if (endPi > 0) body = trimmed.Substring(endPi + 2).TrimStart();
            }
            string decl = ExtractXmlDeclaration(_baseUiXml);
            // The declaration is copied verbatim from the base file, so its encoding and version
            // stay as originally written.
            return string.IsNullOrEmpty(decl) ? body : (decl + Environment.NewLine + body);
        }

        private static string ExtractXmlDeclaration(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return "";
            string trimmed = xml.TrimStart();
            if (!trimmed.StartsWith("<?xml", StringComparison.Ordinal)) return "";
            int endPi = trimmed.IndexOf("?>", StringComparison.Ordinal);
            return endPi > 0 ? trimmed.Substring(0, endPi + 2) : "";
        }

        // Push the tile settings to the UiDefinition property in place.
        private void RefreshUiDefinition(bool notify)
        {
            if (_uiDefinitionProperty == null) return;
            string xml = BuildUiXml();
            if (string.IsNullOrEmpty(xml)) return;
            _uiDefinitionProperty.Value = new DriverEntityValue(xml);
            if (notify) NotifyPropertyChanged("extension:uiDefinition", new DriverEntityValue(xml));
        }

        // ----- State persistence (NVRAM) -----
        // State, not configuration: stored in its own file under the top-level /nvram directory.
        private string StateFilePath()
        {
            string safeId = string.IsNullOrEmpty(_driverId) ? "default" : _driverId;
            // Each driver instance gets its own file name from the driver id, so several tiles on
            // one unit keep separate states. For example: /nvram/GenericUITileV2_<id>_State.txt.
            return Path.Combine(NvramDir, StateFilePrefix + safeId + StateFileSuffix);
        }

        private bool LoadDeviceState()
        {
            string path = StateFilePath();
            try
            {
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
                using (var reader = new StreamReader(path))
                {
                    string content = reader.ReadToEnd().Trim();
                    // Only the text "True" or "true" gives on. Anything else, including a corrupt
                    // file, gives off.
                    return bool.TryParse(content, out bool parsed) && parsed;
                }
            }
            catch { return false; }
        }

        private void SaveDeviceState(bool state)
        {
            string path = StateFilePath();
            if (string.IsNullOrEmpty(path)) return;
            try
            {
                // The directory is created on demand. Write errors are swallowed, so a failed save
                // leaves the previous file or no file at all.
                if (!Directory.Exists(NvramDir)) Directory.CreateDirectory(NvramDir);
                using (var writer = new StreamWriter(path, false))
                {
                    writer.Write(state.ToString());
                }
            }
            catch { }
        }

        private void DeleteStateFile()
        {
            string path = StateFilePath();
            if (string.IsNullOrEmpty(path)) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        // ----- Configuration (license, persistence, title, status texts, icons, visibility) -----
        private ConfigurationItemErrors ApplyConfigurationItems(
            DataDrivenConfigurationController.ApplyConfigurationAction action,
            string stepId,
            IDictionary<string, DriverEntityValue?> values)
        {
            // Only ApplyConfiguration changes anything. Returning null for the other actions
            // reports no per-item errors.
            if (action != DataDrivenConfigurationController.ApplyConfigurationAction.ApplyConfiguration)
            {
                return null;
            }

            try
            {
                bool wasInitialized = _initialized;
                bool titleChanged = false;

                if (TryGetConfig(values, "LicenseKey", out string newLicenseKey)) _licenseKey = newLicenseKey ?? "";

                // Turning persistence off deletes the saved file right away. A later re-enable
                // starts from an empty file, so the device loads as off until the next state
                // change is saved.
                if (TryGetConfig(values, "PersistState", out bool persist))
                {
                    if (!persist) DeleteStateFile();
                    _persistState = persist;
                }

                if (TryGetConfig(values, "MainPageTitle", out string newTitle))
                {
                    string title = newTitle ?? "";
                    if (title != _mainPageTitle) { _mainPageTitle = title; titleChanged = true; }
                }

                // An empty or null icon name is ignored and the previous icon is kept. Status
                // texts, by contrast, accept an empty string and reject only null.
                if (TryGetConfig(values, "OnIcon", out string newOnIcon) && !string.IsNullOrEmpty(newOnIcon))
                    _onIcon = ValidateIconKey("OnIcon", newOnIcon);

                if (TryGetConfig(values, "OffIcon", out string newOffIcon) && !string.IsNullOrEmpty(newOffIcon))
                    _offIcon = ValidateIconKey("OffIcon", newOffIcon);

                if (TryGetConfig(values, "OnStatus", out string newOnStatus) && newOnStatus != null)
                    _onStatus = newOnStatus;

                if (TryGetConfig(values, "OffStatus", out string newOffStatus) && newOffStatus != null)
                    _offStatus = newOffStatus;

                if (TryGetConfig(values, "ShowInHome", out bool showInHome)) _showInHome = showInHome;
                if (TryGetConfig(values, "ShowInRoom", out bool showInRoom)) _showInRoom = showInRoom;

                // The license is re-evaluated on every apply from the stored key, even when
                // LicenseKey was not in this batch. Clearing the key ends a previous license on
                // the next apply.
                bool newLicensed = !string.IsNullOrEmpty(_licenseKey) && VerifyLicenseKey(_licenseKey);
                _isLicensed = newLicensed;
                // Licensing sets _isTrialActive as well as _isLicensed. If a later apply drops the
                // key, IsActive stays true until the restarted trial lapses, so the tile does not
                // go dead at once.
                if (newLicensed)
                {
                    _isTrialActive = true;
                    StopTrialTimer();
                }
                else if (wasInitialized)
                {
                    RestartTrial();
                }

                // Initialize on the first apply only; later applies refresh title/status/icon.
                if (!_initialized) InitializeEntity();
                else PushAll();

                // Refresh the tile UI XML; notify only once the entity has been initialized before
                // this apply.
                RefreshUiDefinition(notify: wasInitialized);

                // The programmables carry the title in their names, so re-register them and announce
                // the definition change when the title changed.
                if (titleChanged)
                {
                    RegisterProgrammables();
                    try
                    {
                        RaiseDefinitionChangedEvent();
                    }
                    catch (Exception ex)
                    {
                        DiagError("RaiseDefinitionChangedEvent FAILED: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown. Settings assigned before the failure
                // stay in effect, and the apply still reports no errors.
                DiagError("ApplyConfigurationItems FAILED: " + ex.GetType().Name + ": " + ex.Message + " | " + ex.StackTrace);
            }
            return null;
        }

        // One-shot initialization on the first configuration apply: restores the on/off state,
        // pushes the tile title/status/icon, and starts the 2-hour trial timer (if not licensed).
        private void InitializeEntity()
        {
            // The flag is set first, so a failure further down this method is not retried as a
            // fresh initialization on the next apply. That apply falls through to PushAll instead.
            _initialized = true;

            // A missing, unreadable or unparsable state file yields off. Persistence turned off
            // also starts as off.
            _deviceState = _persistState && LoadDeviceState();

            PushAll();

            StartTrialTimer();
        }

        // Read a typed config value from the configuration dictionary, if present and non-null.
        private static bool TryGetConfig<T>(IDictionary<string, DriverEntityValue?> values, string id, out T result)
        {
            if (values.TryGetValue(id, out DriverEntityValue? value) && value.HasValue)
            {
                result = value.Value.GetValue<T>();
                return true;
            }
            result = default;
            return false;
        }

        // An icon name that doesn't begin with "ic" is logged as a likely mis-entry; the value is
        // still used.
        private static string ValidateIconKey(string id, string key)
        {
            if (!key.StartsWith("ic", StringComparison.Ordinal))
            {
                DiagError(id + " '" + key + "' does not look like a Crestron icon key (expected an 'ic' prefix)");
            }
            return key;
        }

        // ----- License / trial -----

        private bool IsActive()
        {
            return _isLicensed || _isTrialActive;
        }

        private void StartTrialTimer()
        {
            // Licensed units never arm the timer. _isTrialActive keeps whatever value it had,
            // which is true after a license was applied.
            if (_isLicensed) return;
            lock (_trialLock)
            {
                // The old timer is disposed so that only one expiry callback can be pending.
                if (_trialTimer != null) _trialTimer.Dispose();
                _trialTimer = new Timer(OnTrialExpired, null, TrialMilliseconds, Timeout.Infinite);
            }
            _isTrialActive = true;
        }

        private void StopTrialTimer()
        {
            lock (_trialLock)
            {
                if (_trialTimer != null) { _trialTimer.Dispose(); _trialTimer = null; }
            }
        }

        // Re-arm the trial timer and re-push Status/Icon. Skipped while licensed.
        private void RestartTrial()
        {
            if (_isLicensed) return;
            _isTrialActive = true;
            lock (_trialLock)
            {
                // Change re-arms the existing timer for a full two hours from now, so each
                // unlicensed apply extends the trial.
                if (_trialTimer != null) _trialTimer.Change(TrialMilliseconds, Timeout.Infinite);
                else _trialTimer = new Timer(OnTrialExpired, null, TrialMilliseconds, Timeout.Infinite);
            }
            PushState();
        }

        private void OnTrialExpired(object userSpecific)
        {
            // This runs on a thread-pool thread. The flag is volatile-free but is only ever moved
            // to false here, and RestartTrial moves it back to true.
            _isTrialActive = false;
            // Status and Icon read IsActive, so pushing now switches the tile to the Unlicensed
            // text and icon.
            if (!_isLicensed) PushState();
        }

        // Recompute the expected key from this unit's MAC with the HMAC secret and compare it
        // to the entered license key.
        private bool VerifyLicenseKey(string key)
        {
            string mac = Crestron.SimplSharp.CrestronEthernetHelper.GetEthernetParameter(Crestron.SimplSharp.CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0);
            // With no MAC there is nothing to derive the key from, so the unit counts as
            // unlicensed and runs on the trial rules.
            if (string.IsNullOrEmpty(mac)) return false;

            try
            {
                string normalizedInput = NormalizeLicenseKey(key);
                string expected = GenerateUserFriendlyLicense(LicenseSecret, mac);
                // The comparison ignores case and normalization strips dashes. A key typed as
                // groups like "ABCD-EFGH-..." in any case therefore matches the 32-character
                // expected value.
                return string.Equals(normalizedInput, expected, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        // Remove dashes, trim and uppercase before comparing.
        private static string NormalizeLicenseKey(string key)
        {
            return key.Replace("-", "").Trim().ToUpperInvariant();
        }

        // HMAC-SHA256(secret, mac), RFC 4648 Base32-encoded and cut or padded to 32 characters.
        private static string GenerateUserFriendlyLicense(string secret, string mac)
        {
            // RFC 4648 Base32 alphabet.
            const string B32_CHARS = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(mac));
                var encoded = new StringBuilder();

                int buffer = 0;
                int bufferLen = 0;

                for (int i = 0; i < hash.Length; i++)
                {
                    buffer = (buffer << 8) | hash[i];
                    bufferLen += 8;

                    while (bufferLen >= 5)
                    {
                        // The int buffer never gets past 12 live bits, because each pass drains it
                        // below 5 bits. Bits shifted past the top are masked off, so the left
                        // shift cannot corrupt the output.
                        encoded.Append(B32_CHARS[(buffer >> (bufferLen - 5)) & 0x1F]);
                        bufferLen -= 5;
                    }
                }

                // Trailing partial 5-bit group.
                if (bufferLen > 0)
                    encoded.Append(B32_CHARS[(buffer << (5 - bufferLen)) & 0x1F]);

                // Strip '=' padding and uppercase; take the first 32 characters, or pad with 'A'
                // if shorter.
                string result = encoded.ToString().TrimEnd('=').ToUpperInvariant();
                // The HMAC-SHA256 hash is 32 bytes (256 bits), which Base32 turns into 52
                // characters, so the first 32 are always taken and the 'A' padding never applies.
                // TrimEnd('=') also removes nothing, since this encoder never emits '='.
                return result.Length >= 32 ? result.Substring(0, 32) : result.PadRight(32, 'A');
            }
        }
    }

    public class GenericUITileV2EntryPoint : DriverAssemblyEntryPoint
    {
        public override DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args)
        {
            try
            {
                var resources = DriverImplementationResources.FromCreationArgs(args, typeof (GenericUITileV2EntryPoint));
                var deviceDriver = new GenericUITileV2Entity(args, resources);

                var configurableDeviceDriver = new ConfigurableDriverEntity(deviceDriver.ControllerId,
                                                   deviceDriver, deviceDriver.ConfigurationController);

                return new DispatchingDeviceController(configurableDeviceDriver, args);
            }
            catch (Exception ex)
            {
                // Surface the real exception (and re-throw) so the cause is diagnosable from the error log.
                try { Crestron.SimplSharp.ErrorLog.Error("GenericUITileV2: CreateDriverControllerInstance FAILED: " + ex.GetType().Name + ": " + ex.Message + " | " + ex.StackTrace); } catch { }
                // Rethrowing lets the runtime see the controller creation failure instead of
                // receiving a null controller.
                throw;
            }
        }
    }
}
