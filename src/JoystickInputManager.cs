/*
 * Bridges polled hardware joysticks into the input system: it builds a controller object for each
 * device, keeps stable ids across reconnects and converts raw axes, buttons and hats into mapped
 * values. Update first advances the input source. It then rebuilds the controller list if a device
 * change was flagged, and lets each controller cache its mapped state. UpdateControllerData later
 * copies that cached state out by id. Ids are restored from the previous list first and then from
 * a registry of past devices; any still unmatched get the lowest free input-manager id and a newly
 * issued rewired id. Disconnection events are raised before connection events.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rewired;
using Rewired.Interfaces;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Utils;
using System.Text.RegularExpressions;

/// <summary>
/// Handles joysticks only when the handleJoysticks flag was passed in; the unified mouse and
/// keyboard flags only reach the input source, and the getters for those sources return null.
/// </summary>
internal class JoystickInputManager : PlatformInputManager
{
    /// <summary>
    /// Created in the constructor and disposed in OnDestroy; every other use checks it for null
    /// first.
    /// </summary>
    private IInputSource _inputSource;
    /// <summary>
    /// Stays null until Initialize runs with handleJoysticks set. After each rebuild it is sorted
    /// by inputManagerId.
    /// </summary>
    private List<JoystickController> _joysticks;
    /// <summary>
    /// Count of controllers built by the last rebuild; the per-frame loops use it as their bound.
    /// </summary>
    private int _joystickCount = 0;
    /// <summary>
    /// Outlives individual rebuilds, so a device that was unplugged and plugged back in can get its
    /// old ids back even if it was missing from the last list.
    /// </summary>
    private JoystickRegistry _registry;
    /// <summary>
    /// Raised by the device-change and system-device callbacks and consumed on the next Update, so
    /// the list is rebuilt on the update loop and not inside the callback.
    /// </summary>
    private bool _hasDeviceChange;
    /// <summary>
    /// Bound once in the constructor so that GetInputDataUpdateDelegate always hands out the same
    /// delegate instance.
    /// </summary>
    private Action<int, ControllerDataUpdater> _inputDataUpdateDelegate;
    private PlatformInputManager _primaryPlatformInputManager;

    private readonly bool handleJoysticks;
    private readonly bool handleUnifiedMouse;
    private readonly bool handleUnifiedKeyboard;

    private readonly System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager;
    private readonly System.Func<int> getNewJoystickId;

    /// <summary>
    /// If anything here throws, OnDestroy releases whatever was already created before the
    /// exception is rethrown; OnDestroy checks both fields for null, so a partial setup is fine.
    /// </summary>
    public JoystickInputManager(Rewired.Data.ConfigVars configVars, System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager, System.Func<int> getNewJoystickId, bool handleJoysticks, bool handleUnifiedMouse, bool handleUnifiedKeyboard, bool useCustomDrivers)
    {
        try
        {
            this.getHardwareJoystickMap_InputManager = getHardwareJoystickMap_InputManager;
            this.getNewJoystickId = getNewJoystickId;
            this.handleJoysticks = handleJoysticks;
            this.handleUnifiedMouse = handleUnifiedMouse;
            this.handleUnifiedKeyboard = handleUnifiedKeyboard;

            // This manager reports itself as the primary input manager.
            this._primaryPlatformInputManager = this;

            _inputSource = new JoystickInputSource(configVars.updateLoop, handleJoysticks, handleUnifiedMouse, handleUnifiedKeyboard, useCustomDrivers);

            // Subscribing to DeviceChangedEvent only sets the change flag; the actual rescan waits
            // for Update.
            _inputDataUpdateDelegate = UpdateControllerData;
            _inputSource.DeviceChangedEvent += HandleDeviceChanged;
        }
        catch (Exception ex)
        {
            // If there was an error initializing, dispose of all native allocated memory, etc.
            OnDestroy();

            // Rethrow the exception
            throw ex;
        }
    }

    #region Properties

    [CustomObfuscation(rename=false)]
    public override PlatformInputManager primaryInputManager
    {
        get { return _primaryPlatformInputManager; }
    }

    [CustomObfuscation(rename=false)]
    public override IInputSource inputSource
    {
        get { return _inputSource; }
    }

    /// <summary>
    /// Reports the same source value that PopulateControllerHWInfo writes into every controller's
    /// hardware info.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override InputSource inputSourceType
    {
        get { return (InputSource)7; }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Must run before the first Update when joysticks are handled, because the per-frame loops and
    /// the registry rely on the list and registry created here. The first rebuild has no previous
    /// list, so every polled device is reported as connected.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void Initialize()
    {
        if(handleJoysticks)
        {
            this._registry = new JoystickRegistry();
            CreateMissingJoysticks();
        }
    }

    /// <summary>
    /// Steps run in a fixed order. The source is updated, a pending rescan is applied, devices are
    /// updated, each controller reads its mapped state, and then the source is told the frame is
    /// finished.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void Update(UpdateLoopType updateLoop)
    {
        if(_inputSource != null)
        {
            // Update the input source
            this._inputSource.Update();
        }

        if(handleJoysticks)
        {
            // Rescanning before UpdateJoysticks ensures that controllers for removed devices are
            // not read in the same frame.
            if(_hasDeviceChange)
            {
                HandleDeviceChange();
            }

            // Receives the update loop type so the source can tell apart the loops it is driven
            // from.
            if(_inputSource != null) this._inputSource.UpdateDevices(updateLoop);

            UpdateJoysticks();

            // Let the source clean up
            if(_inputSource != null) this._inputSource.UpdateFinished();
        }
    }

    /// <summary>
    /// Also serves as the cleanup path for a failed constructor. It unacquires every hardware
    /// device still held by a controller and then disposes the input source.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void OnDestroy()
    {

        if(_joysticks != null)
        {
            int joystickCount = _joysticks.Count;
            for (int i = 0; i < joystickCount; i++)
            {
                // Unacquire joysticks explicitly
                if (_joysticks[i] == null) continue;
                // Null entries and entries without hardware are skipped, so this works on a list
                // that was only partly built.
                IHardwareJoystick hardwareJoystick = _joysticks[i].hardwareJoystick;
                if (hardwareJoystick == null) continue;
                ((HardwareJoystick)hardwareJoystick).Unacquire();
            }
        }

        if (_inputSource != null)
        {
            ((IDisposable)_inputSource).Dispose();
        }
    }

    /// <summary>
    /// Returns the delegate cached in the constructor, which points at UpdateControllerData.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate()
    {
        return _inputDataUpdateDelegate;
    }

    /// <summary>
    /// Looks up a controller by its inputManagerId with a linear scan and copies its cached state
    /// into the updater. Only the first match is used. An unknown id leaves the updater untouched.
    /// FillData throws if the axis or button count of the updater differs from the controller's.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void UpdateControllerData(int inputManagerId, ControllerDataUpdater data)
    {
        if(!handleJoysticks) return;
        for(int i = 0; i < _joystickCount; i++)
        {
            if(_joysticks[i].inputManagerId != inputManagerId) continue;
            _joysticks[i].FillData(data);
            return;
        }
    }

    /// <summary>
    /// Flags a rescan for the next Update, then forwards the notification to any subscribers.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void SystemDeviceConnected()
    {
        if(handleJoysticks)
        {
            _hasDeviceChange = true;
        }
        if(_SystemDeviceConnectedEvent != null)
        {
            _SystemDeviceConnectedEvent();
        }
    }

    /// <summary>
    /// Takes the same path as a connection: both kinds of change are handled by one full rescan.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override void SystemDeviceDisconnected()
    {
        if(handleJoysticks)
        {
            _hasDeviceChange = true;
        }
        if(_SystemDeviceDisconnectedEvent != null)
        {
            _SystemDeviceDisconnectedEvent();
        }
    }

    /// <summary>
    /// No unified mouse source is provided here, whatever the handleUnifiedMouse flag says.
    /// </summary>
    [CustomObfuscation(rename=false)]
    public override IUnifiedMouseSource GetUnifiedMouseSource()
    {
        return null;
    }

    [CustomObfuscation(rename=false)]
    public override IUnifiedKeyboardSource GetUnifiedKeyboardSource()
    {
        return null;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Polls the input source and rebuilds from the result; Initialize uses this for the first
    /// scan.
    /// </summary>
    private void CreateMissingJoysticks()
    {
        CreateMissingJoysticks(PollJoysticks());
    }

    /// <summary>
    /// Rebuilds the whole list, not only new entries. Every non-null polled device gets a new
    /// controller, and the old list is kept aside. The old list is used to carry ids and state over
    /// and to work out which devices came and went.
    /// </summary>
    private void CreateMissingJoysticks(IList<IHardwareJoystick> hardwareJoysticks)
    {
        // Previous list and count must be captured before the field is replaced; both are null and
        // zero on the first call.
        List<JoystickController> previousJoysticks = this._joysticks;
        int previousJoystickCount = this._joystickCount;
        this._joysticks = new List<JoystickController>();
        int joystickCount = 0;

        int hardwareCount = hardwareJoysticks.Count;
        for (int i = 0; i < hardwareCount; i++)
        {
            IHardwareJoystick source = hardwareJoysticks[i];
            // Null entries are skipped, so the new count can be lower than the number of polled
            // entries.
            if (source == null) continue;
            HardwareJoystick hardware = (HardwareJoystick)source;

            // Each controller gets the map lookup function so that Setup can fetch its hardware
            // map.
            JoystickController joy = new JoystickController(getHardwareJoystickMap_InputManager);
            joy.hardwareJoystick = source;

            joy.deviceGuid = hardware.DeviceGuid;
            joy.instanceName = hardware.ProductName;
            joy.productName = hardware.ProductName;
            joy.systemDeviceName = hardware.SystemDeviceName;
            joy.pidVid = hardware.PidVid;
            joy.productId = hardware.ProductId;
            joy.productVersion = hardware.ProductVersion;
            joy.joystickKind = hardware.InputSourceType;
            // The player index becomes hardwareIndex, which AssignJoystickIds sorts by before
            // restoring ids.
            joy.hardwareIndex = source.PlayerIndex;
            joy.rawAxisCount = source.AxisCount;
            joy.rawButtonCount = source.ButtonCount;
            joy.rawHatCount = source.HatCount;
            joy.isBluetoothDevice = hardware.IsBluetoothDevice;
            joy.supportsVibration = hardware.SupportsVibration;
            joy.vibrationMotorCount = hardware.VibrationMotorCount;

            joy.@extension = hardware.Extension;
            hardware.Acquire();             // Acquire the device explicitly

            // Called after the raw counts and names are filled in, because Setup builds the hash
            // guid and the hardware map from them and then reads the device once. It runs after
            // Acquire.
            joy.Setup();

            // Add to list
            this._joysticks.Add(joy);
            joystickCount++;
        }

        // Set before AssignJoystickIds, which receives the same count explicitly.
        this._joystickCount = joystickCount;

        // Restore ids of known joysticks and assign new ids to the rest
        AssignJoystickIds(previousJoystickCount, joystickCount, previousJoysticks, this._joysticks);

        // Controller info events fire for every controller in the new list, including ones that
        // kept their ids. They fire before any connection event.
        for (int i = 0; i < joystickCount; i++)
        {
            if (_UpdateControllerInfoEvent == null) continue;
            _UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs(this._joysticks[i]));
        }

        // Devices are compared by deviceGuid. For example, if the old list held A and B and the
        // new list holds B and C, A is reported disconnected first and then C is reported
        // connected; B raises neither.
        FireConnectionEvents(previousJoysticks, this._joysticks, false); // for disconnections
        FireConnectionEvents(this._joysticks, previousJoysticks, true); // for connections
    }

    /// <summary>
    /// Reads the mapped state of each controller into its cached arrays; UpdateControllerData later
    /// copies from those arrays.
    /// </summary>
    private void UpdateJoysticks()
    {
        for(int i = 0; i < this._joystickCount; i++)
        {
            JoystickController joystick = this._joysticks[i];
            if(joystick == null) continue;
            joystick.Update();
        }
    }

    /// <summary>
    /// Returns whatever list the input source reports; the callers skip its null entries.
    /// </summary>
    private IList<IHardwareJoystick> PollJoysticks()
    {
        return this._inputSource.GetJoysticks<IHardwareJoystick>();
    }

    /// <summary>
    /// Restores the ids of reconnected joysticks and assigns new unique ids to the others.
    /// </summary>
    private void AssignJoystickIds(int previousJoystickCount, int joystickCount, List<JoystickController> previousJoysticks, List<JoystickController> joysticks)
    {
        // Sorting by hardware index first means restore and new-id steps run in player-index
        // order. Among devices that both lack ids, the one with the lower hardware index gets the
        // lower free id.
        if (joystickCount > 0) joysticks.Sort(JoystickController.CompareByIndex);

        // Previous-list matches come before registry matches, and exact device-guid matches come
        // before hash-guid matches. This lets the most specific identity claim an id first.
        if (previousJoystickCount > 0 && joystickCount > 0)
        {
            RestoreIdsFromPreviousJoysticks(joystickCount, joysticks, previousJoystickCount, previousJoysticks, JoystickRegistry.MatchMode.InstanceGuid);
            RestoreIdsFromPreviousJoysticks(joystickCount, joysticks, previousJoystickCount, previousJoysticks, JoystickRegistry.MatchMode.PersistentGuid);
        }

        // Runs even on the first scan: the registry can hold records from devices seen in earlier
        // rebuilds.
        RestoreIdsFromRegistry(joystickCount, joysticks, JoystickRegistry.MatchMode.InstanceGuid);
        RestoreIdsFromRegistry(joystickCount, joysticks, JoystickRegistry.MatchMode.PersistentGuid);

        // Anything still at the default id of -1 gets the lowest free input-manager id and a fresh
        // rewired id, and is then recorded in the registry.
        for (int i = 0; i < joystickCount; i++)
        {
            JoystickController joystick = joysticks[i];

            // Skip if this already has a joystick id
            if (joystick == null || joystick.inputManagerId >= 0) continue;

            joystick.inputManagerId = GetUnusedJoystickId(joysticks);
            joystick.rewiredId = getNewJoystickId();
            _registry.Register(joystick);
        }

        // Final order is by inputManagerId, so the list is sorted by id after each rebuild.
        joysticks.Sort(JoystickController.CompareById);
    }

    /// <summary>
    /// Linear scan that returns true only when no non-null controller in the list already uses the
    /// given id.
    /// </summary>
    private bool IsJoystickIdUnused(List<JoystickController> joysticks, int inputManagerId)
    {
        int joysticksLength = joysticks.Count;
        for (int i = 0; i < joysticksLength; i++)
        {
            if (joysticks[i] == null) continue;
            if (joysticks[i].inputManagerId == inputManagerId) return false;
        }
        return true;
    }

    /// <summary>
    /// Returns the smallest non-negative id not held by any controller, trying 0, 1, 2 and so on.
    /// With ids {0, 1, 3} in use it returns 2. The loop ends because the list is finite, so some id
    /// past the largest used one is always free.
    /// </summary>
    private int GetUnusedJoystickId(List<JoystickController> joysticks)
    {
        bool found = false;
        int tempId = 0;
        while (true)
        {
            found = false;
            int joysticksLength = joysticks.Count;
            for (int i = 0; i < joysticksLength; i++)
            {
                if (joysticks[i] == null) continue;
                if (joysticks[i].inputManagerId != tempId) continue;

                // Found another array element that already uses this id, so break this loop
                found = true;
                break;
            }
            // If the id wasn't found, it's unused, so return it
            if (!found)
            {
                return tempId;
            }

            tempId++;
        }
    }

    /// <summary>
    /// Checks to see if any element in the array has the rewiredId
    /// </summary>
    private bool HasRewiredId(List<JoystickController> joysticks, int rewiredId)
    {
        // Scans the current list to see whether a rewired id is already taken. A null list counts
        // as not taken.
        if (joysticks == null) return false;
        for (int i = 0; i < joysticks.Count; i++)
        {
            if (joysticks[i].rewiredId == rewiredId) return true;
        }
        return false;
    }

    /// <summary>
    /// For each current controller without an id, it takes the ids and cached input state of the
    /// first unclaimed previous controller that matches closely enough. It also records the pairing
    /// in the registry.
    /// </summary>
    private void RestoreIdsFromPreviousJoysticks(int joystickCount, List<JoystickController> joysticks, int previousJoystickCount, List<JoystickController> previousJoysticks, JoystickRegistry.MatchMode matchMode)
    {
        // Instance mode demands level 2, meaning the same rewired id, or the same raw counts and
        // device guid. Persistent mode also accepts level 1, meaning the same raw counts and hash
        // guid.
        int requiredMatchLevel = matchMode == JoystickRegistry.MatchMode.InstanceGuid ? 2 : 1;

        for (int i = 0; i < joystickCount; i++)
        {
            JoystickController joystick = joysticks[i];
            if (joystick == null || joystick.inputManagerId >= 0) continue;

            for (int j = 0; j < previousJoystickCount; j++)
            {
                JoystickController previousJoystick = previousJoysticks[j];
                // A previous controller whose rewired id a current controller already holds is
                // passed over, so two current controllers never inherit the same rewired id.
                if (previousJoystick == null || HasRewiredId(joysticks, previousJoystick.rewiredId)) continue;
                if (joystick.MatchLevel(previousJoystick) < requiredMatchLevel) continue;

                // Copying also sets inputManagerId to a non-negative value, so later restore
                // passes and the new-id loop skip this controller.
                joystick.CopyFrom(previousJoystick);
                _registry.Register(joystick);
                break;
            }
        }
    }

    /// <summary>
    /// For each controller still without an id, it looks for a registry record that matches in the
    /// given mode and reuses that record's ids. If the stored input-manager id is already held in
    /// the current list, a fresh id is used instead.
    /// </summary>
    private void RestoreIdsFromRegistry(int joystickCount, List<JoystickController> joysticks, JoystickRegistry.MatchMode matchMode)
    {
        for (int i = 0; i < joystickCount; i++)
        {
            JoystickController joystick = joysticks[i];
            if (joystick == null || joystick.inputManagerId >= 0) continue;

            JoystickRegistry.JoystickRecord record = _registry.FindMatch(joystick, matchMode);
            // The record is skipped when its rewired id is already held in the current list, so a
            // record cannot hand the same rewired id to a second controller.
            if (record == null || HasRewiredId(joysticks, record.rewiredId)) continue;

            int inputManagerId = record.inputManagerId;
            // A record carrying a negative input-manager id is not reused.
            if (inputManagerId < 0) continue;

            // Writing the replacement back into the record keeps the registry in line with the id
            // actually given out.
            if (!IsJoystickIdUnused(joysticks, inputManagerId))
            {
                // The stored id is in use, so get a unique one
                inputManagerId = GetUnusedJoystickId(joysticks);
                record.inputManagerId = inputManagerId;
            }

            joystick.inputManagerId = inputManagerId;
            joystick.rewiredId = record.rewiredId;
            _registry.Register(joystick);
        }
    }

    /// <summary>
    /// Rebuilds only when the polled set differs from the current list by device guid. The flag is
    /// cleared either way, so one rescan covers all the notifications that came in since the last
    /// Update.
    /// </summary>
    private void HandleDeviceChange()
    {
        IList<IHardwareJoystick> hardwareJoysticks = PollJoysticks();
        if (HasDeviceChanges(hardwareJoysticks))
        {
            CreateMissingJoysticks(hardwareJoysticks);
        }
        // Cleared after the rescan, so a notification raised during the rescan itself is lost
        // rather than repeated.
        this._hasDeviceChange = false;
    }

    /// <summary>
    /// Compares in both directions by device guid: a polled device missing from the list, or a
    /// listed controller missing from the poll, counts as a change. A device that stays attached
    /// under the same guid causes no rebuild.
    /// </summary>
    private bool HasDeviceChanges(IList<IHardwareJoystick> hardwareJoysticks)
    {
        // Look for new ones that don't exist in the current array
        int hardwareCount = hardwareJoysticks.Count;
        for (int i = 0; i < hardwareCount; i++)
        {
            if (hardwareJoysticks[i] == null) continue;
            if (!HasJoystickWithDeviceGuid(((HardwareJoystick)hardwareJoysticks[i]).DeviceGuid)) return true;
        }

        // Look for missing ones that existed before but now no longer exist
        int joystickCount = this._joysticks.Count;
        for (int i = 0; i < joystickCount; i++)
        {
            if (this._joysticks[i] == null) continue;
            if (!HasHardwareJoystickWithDeviceGuid(hardwareJoysticks, this._joysticks[i].deviceGuid)) return true;
        }
        return false;
    }

    /// <summary>
    /// Linear search of the current list for a controller with this device guid.
    /// </summary>
    private bool HasJoystickWithDeviceGuid(System.Guid deviceGuid)
    {
        int joystickCount = this._joysticks.Count;
        for (int i = 0; i < joystickCount; i++)
        {
            if (this._joysticks[i] == null) continue;
            if (this._joysticks[i].deviceGuid == deviceGuid) return true;
        }
        return false;
    }

    /// <summary>
    /// Linear search of the polled list; each non-null entry is cast to HardwareJoystick to read
    /// its guid.
    /// </summary>
    private bool HasHardwareJoystickWithDeviceGuid(IList<IHardwareJoystick> hardwareJoysticks, System.Guid deviceGuid)
    {
        int hardwareCount = hardwareJoysticks.Count;
        for (int i = 0; i < hardwareCount; i++)
        {
            if (hardwareJoysticks[i] == null) continue;
            if (((HardwareJoystick)hardwareJoysticks[i]).DeviceGuid == deviceGuid) return true;
        }
        return false;
    }

    /// <summary>
    /// Calls connection or disconnection events for joysticks in the list that are not in the other list.
    /// </summary>
    private void FireConnectionEvents(List<JoystickController> joysticks, List<JoystickController> otherJoysticks, bool connected)
    {
        // A null source list means nothing to report. A null other list counts as empty, so every
        // controller in the source list is reported. That is how the first scan reports all
        // devices as connected.
        if (joysticks == null) return;

        int joystickCount = joysticks.Count;
        int otherJoystickCount = otherJoysticks != null ? otherJoysticks.Count : 0;

        for (int i = 0; i < joystickCount; i++)
        {
            JoystickController joystick = joysticks[i];
            if (joystick == null) continue;

            // Check if it's in the other array
            bool wasFound = false;
            for (int j = 0; j < otherJoystickCount; j++)
            {
                JoystickController otherJoystick = otherJoysticks[j];
                if (otherJoystick == null || joystick.deviceGuid != otherJoystick.deviceGuid) continue;

                wasFound = true;
                break;
            }
            if (wasFound) continue;

            FireConnectionEvent(joystick, connected);
        }
    }

    /// <summary>
    /// Connection events carry a bridged controller built from the current state. Disconnection
    /// events carry only the controller's rewired id. Each event is skipped when nothing is
    /// subscribed.
    /// </summary>
    private void FireConnectionEvent(JoystickController joystick, bool connected)
    {
        if (connected)
        {
            if (_DeviceConnectedEvent != null)
            {
                _DeviceConnectedEvent(joystick.ToBridgedController());
            }
            return;
        }

        if (_DeviceDisconnectedEvent != null)
        {
            _DeviceDisconnectedEvent(joystick.ToControllerDisconnectedEventArgs());
        }
    }

    /// <summary>
    /// Attached to the input source's DeviceChangedEvent. Every source change goes through
    /// SystemDeviceConnected, so subscribers always get the connected notification whichever way
    /// the device changed.
    /// </summary>
    private void HandleDeviceChanged()
    {
        if (handleJoysticks)
        {
            _hasDeviceChange = true;
        }
        SystemDeviceConnected();
    }

    #endregion

    /// <summary>
    /// Per-device state: it holds identity data copied from the hardware, a hardware map that turns
    /// raw inputs into mapped axes and buttons, and caches of the last mapped values. Both ids
    /// start at -1, meaning unassigned.
    /// </summary>
    private class JoystickController : IInputManagerJoystickPublic
    {
        private int _rewiredId;
        private int _inputManagerId;

        /// <summary>
        /// Taken from the hardware map's identifier; an empty guid marks the controller as unknown.
        /// </summary>
        public System.Guid controllerTypeGuid;
        public string controllerName;
        public IHardwareJoystick hardwareJoystick;
        public JoystickKind joystickKind;

        public string instanceName;
        public string productName;
        public string systemDeviceName;
        public int productId;
        public int productVersion;

        public System.Guid deviceGuid;
        public PidVid pidVid;
        public System.Guid hashGuid; // Hash of the system device name and product guid

        /// <summary>
        /// Copied from the hardware's PlayerIndex and used only for the first sort in
        /// AssignJoystickIds.
        /// </summary>
        public int hardwareIndex;
        /// <summary>
        /// Mapped counts: provisional values are set in Setup, then replaced by the hardware map's
        /// counts. They must equal the updater's counts in FillData.
        /// </summary>
        public int axisCount;
        public int buttonCount;

        /// <summary>
        /// Counts reported by the hardware. They bound the source indices read in ReadAxis and
        /// GetButtonState, and take part in every identity match.
        /// </summary>
        public int rawAxisCount;
        public int rawButtonCount;
        public int rawHatCount;

        public bool isBluetoothDevice;
        public bool supportsVibration;
        public int vibrationMotorCount;

        /// <summary>
        /// Sized in Setup from the mapped counts; Update fills them from the hardware and FillData
        /// and CopyFrom read them.
        /// </summary>
        private float[] axisValues;
        private bool[] buttonValues;
        /// <summary>
        /// Null when the map lookup found nothing. Setup and the per-frame readers dereference it
        /// without a check.
        /// </summary>
        private HardwareJoystickMap_InputManager hardwareMap;
        private System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager;

        /// <summary>
        /// Set when the map's type guid is empty; it controls whether GetUnknownControllerHats
        /// returns any hats.
        /// </summary>
        private bool isUnknownController;
        /// <summary>
        /// Latches to true after the first frame in which the hardware reports a pressed input, and
        /// is never reset. CopyFrom carries it across a rebuild.
        /// </summary>
        private bool hasReceivedInput;

        private Rewired.Controller.Extension _extension;

        #region Properties

        // IJoystick

        [CustomObfuscation(rename=false)]
        public int rewiredId
        {
            // Starts at -1. It is set either by CopyFrom, by a registry record, or by the id
            // factory passed into the manager.
            get { return _rewiredId; }
            set { _rewiredId = value; }
        }

        // IInputManagerJoystickPublic

        [CustomObfuscation(rename=false)]
        public int inputManagerId
        {
            // Starts at -1. The id is unique within the current list and is what
            // UpdateControllerData looks up.
            get { return _inputManagerId; }
            set { _inputManagerId = value; }
        }

        /// <summary>
        /// Falls back to the product name when the map's controller name is the literal "Unknown
        /// Controller".
        /// </summary>
        [CustomObfuscation(rename=false)]
        public string name
        {
            get { return controllerName != "Unknown Controller" ? controllerName : productName; }
        }

        /// <summary>
        /// Null until an id is assigned. For example, the default -1 gives null and id 3 gives 3.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public long? systemId
        {
            get
            {
                if (_inputManagerId <= -1) return null;
                return (long)_inputManagerId;
            }
        }

        /// <summary>
        /// Always 0.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public int unityId
        {
            get { return 0; }
        }

        [CustomObfuscation(rename=false)]
        public System.Guid instanceGuid
        {
            get { return deviceGuid; }
        }

        /// <summary>
        /// Same value as instanceGuid, which is the device guid; the hash guid that the registry
        /// uses in persistent mode is not exposed here.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public System.Guid persistentGuid
        {
            get { return instanceGuid; }
        }

        [CustomObfuscation(rename=false)]
        public Rewired.Controller.Extension extension
        {
            get { return _extension; }
            set { _extension = value; }
        }

        #endregion

        #region Public Functions

        // IInputManagerJoystickPublic

        [CustomObfuscation(rename=false)]
        public void SetVibration(float amount, int motorIndex)
        {
            ((HardwareJoystick)hardwareJoystick).SetVibration(motorIndex, amount, false);
        }

        /// <summary>
        /// Forwards to the hardware device; the hardware joystick is used without a null check.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public void StopVibration()
        {
            ((HardwareJoystick)hardwareJoystick).StopVibration();
        }

        #endregion

        /// <summary>
        /// Stores the map lookup function; ids start at -1 so the restore passes and the new-id
        /// loop treat the controller as unassigned.
        /// </summary>
        public JoystickController(System.Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager)
        {
            this.getHardwareJoystickMap_InputManager = getHardwareJoystickMap_InputManager;

            // Init default values
            _inputManagerId = -1;
            _rewiredId = -1;
        }

        /// <summary>
        /// Must run after the identity fields are filled in and before the controller is used. It
        /// computes the hash guid, fetches the hardware map, sizes the value caches and reads the
        /// device once.
        /// </summary>
        public void Setup()
        {
            // The hash guid depends only on the system device name and the product guid from the
            // PID/VID. Matches in persistent mode and level-1 matches compare this value.
            hashGuid = MiscTools.CreateGuidHashSHA1(systemDeviceName + pidVid.ToProductGuid());

            this.axisCount = rawAxisCount;
            // Each hat is counted as eight buttons here. For example, 12 buttons and 1 hat give
            // 20. PopulateHardwareMap replaces this value with the map's counts when a map is
            // found.
            this.buttonCount = rawButtonCount + (rawHatCount * 8);

            // Get the computed hardware map
            PopulateHardwareMap();

            this.controllerTypeGuid = this.hardwareMap.hardwareMapIdentifier.guid;
            this.controllerName = this.hardwareMap.controllerName;

            // An empty map type guid means the map did not identify this device, which turns on
            // the unknown-controller hat layout.
            this.isUnknownController = (this.controllerTypeGuid == System.Guid.Empty);

            // Init properties
            this.axisValues = new float[this.axisCount];
            this.buttonValues = new bool[this.buttonCount];

            // The initial read fills the caches, so a controller that was just built already has
            // values for FillData.
            this.Update();
        }

        /// <summary>
        /// Takes over the ids and last input state of the controller that held this device before a
        /// rebuild. Only the overlapping part of each cache is copied: with 6 axes here and 8 in
        /// the source, the first 6 are copied and the rest keep their values.
        /// </summary>
        public void CopyFrom(JoystickController js)
        {
            if (js == null) return;

            this._inputManagerId = js._inputManagerId;
            this._rewiredId = js._rewiredId;

            for (int i = 0; i < MathTools.Min(this.axisValues.Length, js.axisValues.Length); i++)
            {
                this.axisValues[i] = js.axisValues[i];
            }
            for (int i = 0; i < MathTools.Min(this.buttonValues.Length, js.buttonValues.Length); i++)
            {
                this.buttonValues[i] = js.buttonValues[i];
            }

            this.hasReceivedInput = js.hasReceivedInput;
        }

        #region Updates

        #region Internal

        /// <summary>
        /// Reads mapped axes and then mapped buttons into the caches. After that it latches
        /// hasReceivedInput once the hardware reports a pressed input.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public void Update()
        {
            UpdateAxesState();
            UpdateButtonsState();

            if (!this.hasReceivedInput && this.hardwareJoystick.HasPressedInput) this.hasReceivedInput = true;
        }

        /// <summary>
        /// Copies the cached values into the updater without reading the hardware. It only ever
        /// sets hasReceivedInput to true and never clears it.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public void FillData(ControllerDataUpdater dataUpdater)
        {
            // The updater must have been sized for this controller's mapped counts; a mismatch
            // throws instead of writing past either array.
            if (this.axisCount != dataUpdater.axisCount || this.buttonCount != dataUpdater.buttonCount)
                throw new System.Exception("This controller signature does not match the data object!");

            for (int i = 0; i < this.axisCount; i++)
                dataUpdater.axisValues[i] = this.axisValues[i];

            for (int i = 0; i < this.buttonCount; i++)
                dataUpdater.buttonValues[i] = this.buttonValues[i];

            if (this.hasReceivedInput) dataUpdater.hasReceivedInput = true;
        }

        #endregion

        /// <summary>
        /// Scores how closely another controller matches this one. An equal rewired id gives 2
        /// before any other check. Otherwise the raw axis, button and hat counts must all be equal,
        /// and then an equal device guid gives 2 and an equal hash guid gives 1. Anything else
        /// gives 0.
        /// </summary>
        public int MatchLevel(JoystickController js)
        {
            if (js._rewiredId == this._rewiredId) // Same rewiredId
            {
                return 2;
            }
            if (this.rawAxisCount != js.rawAxisCount) return 0; // Axis count mismatch
            if (this.rawButtonCount != js.rawButtonCount) return 0; // Button count mismatch
            if (this.rawHatCount != js.rawHatCount) return 0; // Hat count mismatch
            if (js.deviceGuid == this.deviceGuid) return 2; // Device guid match
            if (js.hashGuid == this.hashGuid) return 1; // Hash guid match
            return 0; // No match
        }

        #endregion

        /// <summary>
        /// Builds the hardware description that is passed to the map lookup in PopulateHardwareMap.
        /// </summary>
        private BridgedControllerHWInfo CreateHardwareInfo()
        {
            var controller = new BridgedControllerHWInfo();
            PopulateControllerHWInfo(controller);
            return controller;
        }

        /// <summary>
        /// Gets a minimal interface to access the device. This is used for user code interaction with the system during joystick connected or disconnected events.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public BridgedController ToBridgedController()
        {
            // Fills both the hardware fields and the mapped fields, including a reference back to
            // this controller.
            var controller = new BridgedController();
            PopulateControllerHWInfo(controller);
            return controller;
        }

        /// <summary>
        /// Gets the id of the joystick device so a callback can be handled.
        /// </summary>
        [CustomObfuscation(rename=false)]
        public ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs()
        {
            // Carries only the rewired id, so subscribers can tell which controller went away.
            return new ControllerDisconnectedEventArgs(_rewiredId);
        }

        /// <summary>
        /// Reads mapped axes only when the hardware map's platform value matches the one whose map
        /// type is cast to below. For any other map the cached axis values keep their last
        /// contents.
        /// </summary>
        private void UpdateAxesState()
        {
            if (this.axisCount <= 0) return;
            if (this.hardwareMap.map.platform != (InputPlatform)9) return;

            // The cast through object is needed because the map's static type is not this platform
            // map type.
            HardwareJoystickMap.Platform_Linux_Base linuxMap = (HardwareJoystickMap.Platform_Linux_Base)(object)this.hardwareMap.map;
            HardwareJoystickMap.Platform_Linux_Base.Axis[] axes = linuxMap.Axes_orig;
            if (axes == null) return;

            for (int i = 0; i < axes.Length; i++)
            {
                UpdateAxis(axes[i], i);
            }
        }

        /// <summary>
        /// Same platform gate as UpdateAxesState; each mapped button is read into buttonValues by
        /// its position in the map.
        /// </summary>
        private void UpdateButtonsState()
        {
            if (this.buttonCount <= 0) return;
            if (this.hardwareMap.map.platform != (InputPlatform)9) return;

            HardwareJoystickMap.Platform_Linux_Base linuxMap = (HardwareJoystickMap.Platform_Linux_Base)(object)this.hardwareMap.map;
            HardwareJoystickMap.Platform_Linux_Base.Button[] buttons = linuxMap.Buttons_orig;
            if (buttons == null) return;

            for (int i = 0; i < buttons.Length; i++)
            {
                UpdateButton(buttons[i], i);
            }
        }

        /// <summary>
        /// A map that lists more axes than the mapped count throws here, before the cache is
        /// written.
        /// </summary>
        private void UpdateAxis(HardwareJoystickMap.Platform_Linux_Base.Axis axis, int index)
        {
            if (index >= this.axisCount) throw new System.Exception("Number of axes in hardware map does not match number of axes found in controller!");

            this.axisValues[index] = ReadAxis(axis);
        }

        /// <summary>
        /// A map that lists more buttons than the mapped count throws here, before the cache is
        /// written.
        /// </summary>
        private void UpdateButton(HardwareJoystickMap.Platform_Linux_Base.Button button, int index)
        {
            if (index >= this.buttonCount) throw new System.Exception("Number of buttons in hardware map does not match number of buttons found in controller!");
            // Check buttons
            this.buttonValues[index] = GetButtonState(button);
        }

        /// <summary>
        /// Reads one mapped axis from a raw axis, a button or a hat. A source index that is out of
        /// range or over the fixed limit gives 0. For a button source, a pressed button gives +1
        /// for the positive pole and -1 otherwise. Hat values are converted by GetHatAxisValue and
        /// then clipped to the half-range and inverted.
        /// </summary>
        private float ReadAxis(HardwareJoystickMap.Platform_Linux_Base.Axis axis)
        {
            if (axis.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                int sourceAxis = axis.sourceAxis;

                // Check if the source is valid
                if (sourceAxis >= 0 && sourceAxis < this.rawAxisCount)
                {
                    // Raw axis indices must be below both the device's axis count and 56;
                    // otherwise the axis reads 0.
                    if (sourceAxis < 56) return this.hardwareJoystick.GetAxisValue(sourceAxis);
                }
                return 0.0f;
            }
            else if (axis.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                int sourceButton = axis.sourceButton;

                // Check if the source is valid
                if (sourceButton >= 0 && sourceButton < this.rawButtonCount)
                {
                    // Button indices at 256 or more are not read and give 0.
                    if (sourceButton < 256)
                    {
                        bool pressed = this.hardwareJoystick.GetButtonValue(sourceButton);

                        // If the button is not pressed, then return 0 - the axis won't get a value
                        if (!pressed) return 0.0f;

                        // Determine value
                        if (axis.buttonAxisContribution == Pole.Positive) return 1.0f;
                        return -1.0f;
                    }
                }
                return 0.0f;
            }
            else if (axis.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int sourceHat = axis.sourceHat;

                // Check if the source is valid
                if (sourceHat >= 0 && sourceHat < this.rawHatCount)
                {
                    // Only hats 0 to 3 are read.
                    if (sourceHat < 4)
                    {
                        // Read the value and determine the value that should be returned

                        int quantValue = this.hardwareJoystick.GetHatValue(sourceHat);

                        // If completely released, then it's neutral so return 0;
                        if (quantValue < 0) return 0.0f;

                        float result;
                        // A direction value of 1 selects the second branch of GetHatAxisValue;
                        // every other value, not only 0, uses the first branch.
                        if (axis.sourceHatDirection == (AxisDirection)1)
                        {
                            result = GetHatAxisValue(quantValue, (AxisDirection)1);
                        }
                        else
                        {
                            result = GetHatAxisValue(quantValue, (AxisDirection)0);
                        }

                        // Check the range
                        if (axis.sourceHatRange != AxisRange.Full)
                        {
                            // A half-range clips the other half to 0. With a positive range a
                            // result of -1 becomes 0, and with a negative range +1 becomes 0.
                            // Inversion is applied after clipping.
                            if (axis.sourceHatRange == AxisRange.Positive)
                            {
                                if (result < 0.0f) return 0.0f;
                            }
                            else
                            {
                                if (result > 0.0f) return 0.0f;
                            }
                        }

                        // Invert
                        if (axis.invert) result = -result;
                        return result;
                    }
                }
                return 0.0f;
            }
            return 0.0f;
        }

        /// <summary>
        /// Decides whether one mapped button is pressed from a raw button, a button combination, an
        /// axis or a hat. Invalid or out-of-range sources give false.
        /// </summary>
        private bool GetButtonState(HardwareJoystickMap.Platform_Linux_Base.Button button)
        {
            // Read value based on source type

            if (button.sourceType == HardwareElementSourceTypeWithHat.Button)
            {
                // If "ignore" flag is set, then don't return the button press if any of the other buttons are pressed
                if (button.ignoreIfButtonsActive)
                {
                    // The ignore list is checked before anything else: if any listed button is
                    // held, the mapped button reads as released even when its own source is
                    // pressed.
                    int ignoreCount = button.ignoreIfButtonsActiveButtons.Length;
                    for (int i = 0; i < ignoreCount; i++)
                    {
                        if (this.hardwareJoystick.GetButtonValue(button.ignoreIfButtonsActiveButtons[i])) return false; // found another pressed button, so ignore entire button pressed
                    }
                }

                // Combination buttons report true only when every required button is held. An
                // empty list reports false, because anyPressed is never set.
                if (button.requireMultipleButtons)
                {
                    // All required buttons must be pressed
                    bool anyPressed = false;
                    int requiredButtonCount = button.requiredButtons.Length;

                    for (int i = 0; i < requiredButtonCount; i++)
                    {
                        if (!this.hardwareJoystick.GetButtonValue(button.requiredButtons[i])) return false;
                        anyPressed = true;
                    }
                    return anyPressed;
                }
                else
                {
                    int sourceButton = button.sourceButton;

                    // Check if the source is valid
                    if (sourceButton < 0 || sourceButton >= this.rawButtonCount) return false;

                    // Source buttons at 256 or more are not read and the method falls through to
                    // its final false.
                    if (sourceButton < 256)
                    {
                        return this.hardwareJoystick.GetButtonValue(sourceButton);
                    }
                }
            }
            else if (button.sourceType == HardwareElementSourceTypeWithHat.Axis)
            {
                // Check if the axis value has passed the threshold

                int sourceAxis = button.sourceAxis;

                // Check if the source is valid
                if (sourceAxis >= 0 && sourceAxis < this.rawAxisCount)
                {
                    if (sourceAxis < 56)
                    {
                        float axisValue = this.hardwareJoystick.GetAxisValue(sourceAxis);
                        // The dead zone is inclusive. With a dead zone of 0.5, a value of 0.5 is
                        // released and -0.7 is outside it. The pole then decides: -0.7 counts as
                        // pressed for a negative pole and released for a positive pole.
                        if (MathTools.Abs(axisValue) <= button.axisDeadZone)
                        {
                            // Not outside the dead zone, so consider the button not pressed
                            return false;
                        }
                        else
                        {
                            // Check the direction it must be pulled based on the pole setting
                            if (button.sourceAxisPole == Pole.Positive)
                            {
                                if (axisValue < 0.0f) return false; // button is pressed in the negative direction, but the axis it's set to is positive
                            }
                            else
                            {
                                if (axisValue > 0.0f) return false; // button is pressed in the positive direction, but the axis is set to negative
                            }
                            // Otherwise, this axis is defined and pressed so return true;
                            return true;
                        }
                    }
                }
            }
            else if (button.sourceType == HardwareElementSourceTypeWithHat.Hat)
            {
                int sourceHat = button.sourceHat;

                // Check if the source is valid
                if (sourceHat >= 0 && sourceHat < this.rawHatCount)
                {
                    if (sourceHat < 4)
                    {
                        // Each direction is passed to CheckHat as an index from 0 to 7 in order
                        // from Up, clockwise to UpLeft.
                        switch (button.sourceHatDirection)
                        {
                            case HatDirection.Up:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 0, button.sourceHatType);
                            case HatDirection.UpRight:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 1, button.sourceHatType);
                            case HatDirection.Right:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 2, button.sourceHatType);
                            case HatDirection.DownRight:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 3, button.sourceHatType);
                            case HatDirection.Down:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 4, button.sourceHatType);
                            case HatDirection.DownLeft:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 5, button.sourceHatType);
                            case HatDirection.Left:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 6, button.sourceHatType);
                            case HatDirection.UpLeft:
                                return CheckHat(this.hardwareJoystick.GetHatValue(sourceHat), 7, button.sourceHatType);
                            default:
                                return false;
                        }
                    }
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Tests whether a raw hat value lies around the direction index. The center is 4500 times
        /// the index and the tolerance window is exclusive. A negative value means released. For
        /// unknown controllers InputTools can change the hat type or reject the direction outright.
        /// </summary>
        private bool CheckHat(int value, int state, HatType hatType)
        {
            if (value < 0) return false;

            // Force a standard 4-way hat for unknown controllers
            if (this.hardwareMap.isUnknownController && !InputTools.HandleForced4WayHatsOnUnknownControllers(state, ref hatType)) return false;

            // For example, index 2 gives a center of 9000. With the wider tolerance of 9000,
            // values 1 to 17999 pass and 0 and 18000 fail.
            int center = 4500 * state;

            // 8-way hats must match the direction exactly
            if (hatType == (HatType)1 && value != center) return false;

            // The exact-match type only has to equal the center, so its window never decides
            // anything. Other types get a window of 9000 each side, so neighbouring diagonals
            // count too.
            int wrapThreshold;
            int tolerance;
            if (hatType == (HatType)1)
            {
                wrapThreshold = 31500;
                tolerance = 4500;
            }
            else
            {
                wrapThreshold = 27000;
                tolerance = 9000;
            }

            // Index 0 is centered on 0, so values near the top are shifted down to read as just
            // below 0. With the wider window, 31500 becomes -4500 and passes, while 27000 is not
            // above the threshold and fails.
            if (state == 0 && value > wrapThreshold) value -= 36000;

            if (value < (center + tolerance) && value > (center - tolerance)) return true;
            return false;
        }

        /// <summary>
        /// Turns a raw hat value into -1, 0 or +1 along one axis; negative values give 0. In the
        /// first branch 0 and 31500 give +1, 18000 gives -1, and exactly 9000 or 27000 give 0. In
        /// the second branch values strictly between 0 and 18000 give +1, values above 18000 give
        /// -1, and 0 and 18000 give 0.
        /// </summary>
        private float GetHatAxisValue(int value, AxisDirection direction)
        {
            if (value < 0) return 0.0f;

            if (direction == (AxisDirection)0)
            {
                if (value > 27000) return 1.0f;
                if (value >= 9000)
                {
                    if (value < 27000 && value > 9000)
                    {
                        return -1.0f;
                    }
                    return 0.0f;
                }
                return 1.0f;
            }

            if (value > 0 && value < 18000)
            {
                return 1.0f;
            }
            else if (value > 18000)
            {
                return -1.0f;
            }
            return 0.0f;
        }

        /// <summary>
        /// Maps the four known joystick kinds to distinct device-type values; any other kind gets
        /// 100.
        /// </summary>
        private ControlDeviceType ToDeviceType(JoystickKind kind)
        {
            if (kind == JoystickKind.Unknown) return (ControlDeviceType)0;
            else if (kind == JoystickKind.Standard) return (ControlDeviceType)2;
            else if (kind == JoystickKind.Wheel) return (ControlDeviceType)3;
            else if (kind == JoystickKind.Gamepad) return (ControlDeviceType)1;
            return (ControlDeviceType)100;
        }

        /// <summary>
        /// Asks the injected lookup for a map using the hardware info. If the map allows it, the
        /// map's controller name is replaced with the system device name. The mapped counts then
        /// come from the map. When no map comes back, an error is logged and the provisional counts
        /// from Setup stay.
        /// </summary>
        private void PopulateHardwareMap()
        {
            // Get the hardware map for this joystick
            this.hardwareMap = this.getHardwareJoystickMap_InputManager(CreateHardwareInfo());
            if (this.hardwareMap == null)
            {
                Logger.LogError("Default hardware map not found!");
                return;
            }

            // Check if the system name should be used
            if (this.hardwareMap.useSystemName && !string.IsNullOrEmpty(this.systemDeviceName))
            {
                // Runs of whitespace collapse to one space before trimming, so a name such as two
                // spaces, Pad, two tabs, X, space becomes "Pad X". A name that is only whitespace
                // leaves the map's name unchanged.
                string name = System.Text.RegularExpressions.Regex.Replace(this.systemDeviceName, @"\s+", " ");
                name = name.Trim();

                if (!string.IsNullOrEmpty(name))
                {
                    this.hardwareMap.controllerName = name;
                }
            }

            this.axisCount = this.hardwareMap.axisCount;
            this.buttonCount = this.hardwareMap.buttonCount;
        }

        /// <summary>
        /// Concatenates the current platform, input source, product name, product id and product
        /// guid without separators. InputTools then formats the result.
        /// </summary>
        private string GetHardwareIdentifier()
        {
            return InputTools.FormatHardwareIdentifierString(string.Format("{0}{1}{2}{3}{4}",
                ReInput.currentPlatform.ToString(),
                this.hardwareJoystick.Source,
                this.productName,
                this.productId,
                this.pidVid.ToProductGuid()));
        }

        /// <summary>
        /// Copies the raw hardware description. The system device name fills both the Bluetooth
        /// name and the system name fields.
        /// </summary>
        private void PopulateControllerHWInfo(BridgedControllerHWInfo controllerHWInfo)
        {
            // Properties
            controllerHWInfo.inputManagerSource = (InputSource)7;
            controllerHWInfo.inputSource = this.hardwareJoystick.Source;

            controllerHWInfo.deviceType = ToDeviceType(this.joystickKind);
            controllerHWInfo.hardwareIdentifier = GetHardwareIdentifier();

            // Raw Hardware Properties
            controllerHWInfo.hw_productName = this.productName;
            controllerHWInfo.hw_deviceGuid = this.deviceGuid;
            controllerHWInfo.hw_pidVid = this.pidVid;
            controllerHWInfo.hw_productId = this.productId;
            controllerHWInfo.hw_isBluetoothDevice = this.isBluetoothDevice;
            controllerHWInfo.hw_bluetoothDeviceName = this.systemDeviceName;
            controllerHWInfo.hw_systemDeviceName = this.systemDeviceName;
            controllerHWInfo.hardwareAxisCount = this.rawAxisCount;
            controllerHWInfo.hardwareButtonCount = this.rawButtonCount;
            controllerHWInfo.hardwareHatCount = this.rawHatCount;
            controllerHWInfo.hw_supportsVibration = this.supportsVibration;
            controllerHWInfo.hw_localVibrationMotorCount = this.vibrationMotorCount;
        }

        /// <summary>
        /// Adds the mapped view on top of the raw hardware fields: the map, mapped counts, type
        /// guid, extension, unknown-controller hats and a reference to this controller.
        /// </summary>
        private void PopulateControllerHWInfo(BridgedController controllerHWInfo)
        {
            // The explicit cast makes overload resolution pick the base-type overload; without it
            // this call would resolve back to this method and recurse.
            PopulateControllerHWInfo((BridgedControllerHWInfo)controllerHWInfo);

            // Properties
            controllerHWInfo.sourceJoystick = this;
            controllerHWInfo.gameHardwareMap = this.hardwareMap.ToGameHardwareControllerMap();
            controllerHWInfo.instanceName = this.instanceName;
            controllerHWInfo.productName = this.productName;
            controllerHWInfo.axisCount = this.axisCount;
            controllerHWInfo.buttonCount = this.buttonCount;
            controllerHWInfo.unknownControllerHats = GetUnknownControllerHats();
            controllerHWInfo.controllerTypeGuid = this.controllerTypeGuid;
            controllerHWInfo.controllerExtension = this.extension;
        }

        /// <summary>
        /// Unknown controllers get two hats made from fixed button ranges: hat 0 uses buttons 128
        /// to 135 and hat 1 uses 136 to 143. Known controllers get null.
        /// </summary>
        private UnknownControllerHat[] GetUnknownControllerHats()
        {
            if (!this.isUnknownController) return null; // no hats

            UnknownControllerHat[] hats = new UnknownControllerHat[2];
            for (int i = 0; i < 2; i++)
            {
                int hatButtonIndex = 128 + (i * 8);
                var hat = new UnknownControllerHat.HatButtons(new int[] {
                    hatButtonIndex, hatButtonIndex + 1, hatButtonIndex + 2, hatButtonIndex + 3,
                    hatButtonIndex + 4, hatButtonIndex + 5, hatButtonIndex + 6, hatButtonIndex + 7, });
                hats[i] = new UnknownControllerHat(hat);
            }
            return hats;
        }

        /// <summary>
        /// Orders controllers by inputManagerId for List.Sort; it reads fields directly, so the
        /// list must contain no null entries when sorted.
        /// </summary>
        public static int CompareById(JoystickController i1, JoystickController i2)
        {
            if (i1._inputManagerId < i2._inputManagerId) return -1;
            if (i1._inputManagerId > i2._inputManagerId) return 1;
            return 0;
        }

        /// <summary>
        /// Orders controllers by hardware index for List.Sort. Ties keep no guaranteed order,
        /// because List.Sort is not stable.
        /// </summary>
        public static int CompareByIndex(JoystickController i1, JoystickController i2)
        {
            if (i1.hardwareIndex < i2.hardwareIndex) return -1;
            if (i1.hardwareIndex > i2.hardwareIndex) return 1;
            return 0;
        }
    }

    /// <summary>
    /// Remembers the ids and identity of every controller that has been given ids, across rebuilds.
    /// A device that comes back after being missing from one scan can then get its ids again.
    /// </summary>
    private class JoystickRegistry
    {
        public class JoystickRecord
        {
            public int rewiredId;
            public System.Guid instanceGuid;
            public System.Guid persistentGuid;
            public int inputManagerId;
            public int rawAxisCount;
            public int rawButtonCount;
            public int rawHatCount;

            /// <summary>
            /// An equal rewired id matches at once. Otherwise all three raw counts must be equal,
            /// and then instance mode compares the device guid while persistent mode compares the
            /// hash guid.
            /// </summary>
            public bool Matches(JoystickController js, MatchMode matchType)
            {
                if (js.rewiredId == this.rewiredId) return true; // RewiredId match
                if (this.rawAxisCount != js.rawAxisCount) return false; // Axis count mismatch
                if (this.rawButtonCount != js.rawButtonCount) return false; // Button count mismatch
                if (this.rawHatCount != js.rawHatCount) return false; // Hat count mismatch
                if (matchType == MatchMode.InstanceGuid) return this.instanceGuid == js.deviceGuid;
                if (matchType == MatchMode.PersistentGuid) return this.persistentGuid == js.hashGuid;
                return false;
            }
        }

        /// <summary>
        /// Records are only added or replaced by Register and removed by RemoveConflictingRecords;
        /// nothing else clears them.
        /// </summary>
        private List<JoystickRegistry.JoystickRecord> records;

        public enum MatchMode
        {
            InstanceGuid, // use the device guid
            PersistentGuid, // use the hash guid for the exact type of device
        }

        public JoystickRegistry()
        {
            this.records = new List<JoystickRegistry.JoystickRecord>();
        }

        /// <summary>
        /// Updates the first record that matches in instance mode, or adds a new one. Then it
        /// removes every other record with the same rewired id or device guid. After each call this
        /// controller's rewired id and device guid appear in only one record.
        /// </summary>
        public void Register(JoystickController js)
        {
            if (js == null) return;

            // Find existing entry to replace
            int recordCount = this.records.Count;
            for (int i = 0; i < recordCount; i++)
            {
                if (!this.records[i].Matches(js, MatchMode.InstanceGuid)) continue;

                // Found match
                JoystickRecord record = this.records[i];
                record.rewiredId = js.rewiredId;
                record.instanceGuid = js.deviceGuid;
                record.persistentGuid = js.hashGuid;
                record.inputManagerId = js.inputManagerId;
                record.rawAxisCount = js.rawAxisCount;
                record.rawButtonCount = js.rawButtonCount;
                record.rawHatCount = js.rawHatCount;

                // The updated record's own index is excluded so that only the other, stale records
                // go.
                RemoveConflictingRecords(js.rewiredId, js.deviceGuid, i);
                return;
            }

            // Did not find an existing entry, so create a new one
            this.records.Add(new JoystickRegistry.JoystickRecord()
            {
                rewiredId = js.rewiredId,
                instanceGuid = js.deviceGuid,
                persistentGuid = js.hashGuid,
                inputManagerId = js.inputManagerId,
                rawAxisCount = js.rawAxisCount,
                rawButtonCount = js.rawButtonCount,
                rawHatCount = js.rawHatCount,
            });

            // Remove other entries that use the same rewired id or device guid
            this.RemoveConflictingRecords(js.rewiredId, js.deviceGuid, this.records.Count - 1);
        }

        /// <summary>
        /// Finds a match in the registered list.
        /// </summary>
        /// <returns>Non-null JoystickRecord if found.</returns>
        public JoystickRegistry.JoystickRecord FindMatch(JoystickController js, JoystickRegistry.MatchMode matchType)
        {
            // Returns the first record in list order that matches in the given mode, or null.
            int recordCount = records.Count;
            for (int i = 0; i < recordCount; i++)
            {
                if (this.records[i].Matches(js, matchType)) return this.records[i];
            }
            return null;
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift the indices still to be visited. The
        /// kept index stays valid because every removal happens at a higher index.
        /// </summary>
        private void RemoveConflictingRecords(int rewiredId, System.Guid deviceId, int ignoreIndex)
        {
            for (int i = this.records.Count - 1; i >= 0; i--)
            {
                if (i == ignoreIndex) continue;
                if (this.records[i].rewiredId == rewiredId || this.records[i].instanceGuid == deviceId)
                {
                    this.records.RemoveAt(i);
                }
            }
        }
    }
}
