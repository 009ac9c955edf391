/*
 * Tracks joystick-like input devices on Linux through libudev and reports when the set of devices
 * changes. The constructor opens a udev context, sets up a netlink monitor filtered to the input
 * subsystem, and fills the devices list with an initial scan. It then starts a background thread
 * that polls the monitor every 250 ms and queues each received device event into pendingEvents.
 * The owner must call ProcessEvents regularly: when anything was queued, it rescans all devices,
 * keeps objects that still match, disposes vanished ones and raises DeviceChanged. GetJoysticks
 * hands out a copy of the current list, and Dispose stops the thread and releases the udev
 * context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rewired.Utils;
using Rewired.Utils.Classes.Data;

internal class LinuxGamepadWatcher : IDisposable
{
    /// <summary>
    /// Stays null when no udev context could be created; StopThread treats null as nothing to stop.
    /// </summary>
    private Thread thread;

    /// <summary>
    /// Read by the monitor thread between polls, so a stop takes effect only after the current poll
    /// and sleep finish.
    /// </summary>
    private volatile bool stopRequested;

    private volatile IntPtr udevContext;

    private volatile int monitorHandle;

    private volatile IntPtr monitor;

    /// <summary>
    /// Filled by the monitor thread and drained by ProcessEvents; it is also the lock object shared
    /// by both sides.
    /// </summary>
    private volatile Queue<DeviceEndpoint> pendingEvents;

    /// <summary>
    /// Only used on the thread that calls ProcessEvents, so it is accessed without a lock.
    /// </summary>
    private volatile Queue<DeviceEndpoint> processingEvents;

    /// <summary>
    /// Also the lock object that guards the list for GetJoysticks and UpdateDevices.
    /// </summary>
    private volatile List<HardwareJoystick> devices;

    /// <summary>
    /// Reused on every poll and touched only while pendingEvents is locked.
    /// </summary>
    private NativeBuffer fdSetBuffer;

    private NativeBuffer timeoutBuffer;

    private Action deviceChanged;

    private bool disposed;

    public event Action DeviceChanged
    {
        add
        {
            // Lock-free add: if another thread changed deviceChanged between the read and the
            // compare-exchange, the loop retries with the newer value, so no subscriber is lost.
            Action action = deviceChanged;
            Action action2;
            do
            {
                action2 = action;
                Action value2 = (Action)Delegate.Combine(action2, value);
                action = Interlocked.CompareExchange(ref deviceChanged, value2, action2);
            }
            while (action != action2);
        }
        remove
        {
            // Same retry loop as add, using Delegate.Remove instead of Combine.
            Action action = deviceChanged;
            Action action2;
            do
            {
                action2 = action;
                Action value2 = (Action)Delegate.Remove(action2, value);
                action = Interlocked.CompareExchange(ref deviceChanged, value2, action2);
            }
            while (action != action2);
        }
    }

    public LinuxGamepadWatcher()
    {
        pendingEvents = new Queue<DeviceEndpoint>();
        processingEvents = new Queue<DeviceEndpoint>();
        devices = new List<HardwareJoystick>();
        // If udev_new returns zero the constructor stops here: no monitor, no scan and no thread,
        // so GetJoysticks returns an empty list and Dispose has nothing to stop.
        try
        {
            udevContext = UdevLibraryLoader.UdevNew();
            if (udevContext == IntPtr.Zero)
            {
                return;
            }
        }
        catch (Exception ex)
        {
            throw ex;
        }
        // The monitor is enabled before the initial scan, so devices that appear during the scan
        // still produce a queued event.
        InitializeMonitor(udevContext);
        EnumerateDevices(udevContext);
        thread = new Thread(MonitorThreadLoop);
        thread.Start();
        // Spins until the thread has started, so the constructor returns only once polling is
        // underway.
        do
        {
        }
        while (!thread.IsAlive);
    }

    public void ProcessEvents()
    {
        // Moves everything out under the lock so the monitor thread is blocked only briefly.
        lock (pendingEvents)
        {
            while (pendingEvents.Count > 0)
            {
                processingEvents.Enqueue(pendingEvents.Dequeue());
            }
        }
        bool changed = false;
        // Event contents are never inspected: the queue only signals that something changed, and
        // OnDevicesChanged rescans everything. Three queued events still cause one rescan.
        while (processingEvents.Count > 0)
        {
            processingEvents.Dequeue();
            changed = true;
        }
        if (changed)
        {
            OnDevicesChanged();
        }
    }

    public List<IHardwareJoystick> GetJoysticks()
    {
        // Returns a new list built under the lock, so callers can iterate it while the monitor and
        // rescans continue.
        List<IHardwareJoystick> list = new List<IHardwareJoystick>();
        lock (devices)
        {
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i] is IHardwareJoystick)
                {
                    list.Add(devices[i] as IHardwareJoystick);
                }
            }
        }
        return list;
    }

    private void InitializeMonitor(IntPtr context)
    {
        fdSetBuffer = LibC.CreateFdSet();
        timeoutBuffer = new NativeBuffer(LinuxNativeConstants.Sizes.Timeval);
        monitor = UdevLibraryLoader.MonitorNewFromNetlink(context, "udev");
        // Passing null as devtype matches every device type in the input subsystem.
        UdevLibraryLoader.MonitorFilterAddMatchSubsystemDevtype(monitor, "input", null);
        UdevLibraryLoader.MonitorEnableReceiving(monitor);
        // The monitor's file descriptor is what PollMonitor waits on with select.
        monitorHandle = UdevLibraryLoader.MonitorGetFd(monitor);
    }

    private void EnumerateDevices(IntPtr context)
    {
        // Runs on every scan, including each rescan from ProcessEvents.
        ExcludedDevices.Initialize();
        IntPtr enumerator = IntPtr.Zero;
        List<HardwareIdentifier> list = new List<HardwareIdentifier>();
        try
        {
            enumerator = UdevLibraryLoader.EnumerateNew(context);
            UdevLibraryLoader.EnumerateAddMatchSubsystem(enumerator, "input");
            // Only evdev nodes (event0, event1, …) are listed; their parent input device carries
            // the name, ids and capabilities read below.
            UdevLibraryLoader.EnumerateAddMatchSysname(enumerator, "event*");
            UdevLibraryLoader.EnumerateScanDevices(enumerator);
            for (IntPtr entry = UdevLibraryLoader.EnumerateGetListEntry(enumerator); entry != IntPtr.Zero; entry = UdevLibraryLoader.ListEntryGetNext(entry))
            {
                string path = UdevLibraryLoader.ListEntryGetName(entry);
                IntPtr device = UdevLibraryLoader.DeviceNewFromSyspath(context, path);
                // The finally block also runs on each continue, so every device object created
                // here is unreferenced once, whichever branch leaves the iteration.
                try
                {
                    if (device == IntPtr.Zero)
                    {
                        continue;
                    }
                    IntPtr inputDevice = UdevLibraryLoader.DeviceGetParent(device);
                    if (inputDevice == IntPtr.Zero || !UdevLibraryLoader.DeviceGetSysname(inputDevice).ToString().StartsWith("input"))
                    {
                        continue;
                    }
                    if (!IsJoystick(inputDevice))
                    {
                        continue;
                    }
                    HardwareIdentifier item = new HardwareIdentifier();
                    IntPtr bluetoothDevice = UdevLibraryLoader.FindDevice(device, "bluetooth", "link");
                    item.IsBluetooth = bluetoothDevice != IntPtr.Zero;
                    item.InputDevpath = UdevLibraryLoader.DeviceGetDevpath(inputDevice);
                    item.Name = StringTools.SanitizeDeviceString((string)UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "name"));
                    try
                    {
                        // The sysfs id is hex text, so "00ff" parses to 255; a missing or
                        // malformed value is ignored and ProductId keeps its initial value.
                        item.ProductId = Convert.ToInt32((string)UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "id/product"), 16);
                    }
                    catch
                    {
                    }
                    try
                    {
                        item.VendorId = Convert.ToInt32((string)UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "id/vendor"), 16);
                    }
                    catch
                    {
                    }
                    // The casts keep only the low 16 bits, so an int of 0x1FFFF becomes 0xFFFF.
                    if (ExcludedDevices.IsExcluded((ushort)item.ProductId, (ushort)item.VendorId))
                    {
                        continue;
                    }
                    // The item is added before its remaining fields are read, so an exception
                    // later in this pass still leaves it in the list passed to UpdateDevices.
                    list.Add(item);
                    item.Bustype = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "id/bustype");
                    item.Version = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "id/version");
                    // For Bluetooth devices, and for wired ones with no usb_device ancestor,
                    // ProductName falls back to the input device's name.
                    if (item.IsBluetooth)
                    {
                        item.BluetoothAddress = UdevLibraryLoader.DeviceGetSysattrValue(bluetoothDevice, "address");
                        item.ProductName = item.Name;
                    }
                    else
                    {
                        IntPtr usbDevice = UdevLibraryLoader.FindDevice(device, "usb", "usb_device");
                        if (usbDevice != IntPtr.Zero)
                        {
                            item.Manufacturer = StringTools.SanitizeDeviceString((string)UdevLibraryLoader.DeviceGetSysattrValue(usbDevice, "manufacturer"));
                            item.ProductName = StringTools.SanitizeDeviceString((string)UdevLibraryLoader.DeviceGetSysattrValue(usbDevice, "product"));
                            item.Serial = StringTools.SanitizeDeviceString((string)UdevLibraryLoader.DeviceGetSysattrValue(usbDevice, "serial"));
                        }
                        else
                        {
                            item.ProductName = item.Name;
                        }
                    }
                    item.Capabilities.Abs = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/abs");
                    item.Capabilities.Ev = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/ev");
                    item.Capabilities.Ff = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/ff");
                    item.Capabilities.Key = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/key");
                    item.Capabilities.Led = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/led");
                    item.Capabilities.Msc = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/msc");
                    item.Capabilities.Rel = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/rel");
                    item.Capabilities.Snd = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/snd");
                    item.Capabilities.Sw = UdevLibraryLoader.DeviceGetSysattrValue(inputDevice, "capabilities/sw");
                    item.Devpath = UdevLibraryLoader.DeviceGetDevpath(device);
                    item.Sysname = UdevLibraryLoader.DeviceGetSysname(device);
                    item.Syspath = UdevLibraryLoader.DeviceGetSyspath(device);
                    item.Devnode = UdevLibraryLoader.DeviceGetDevnode(device);
                    item.Path = item.Devnode;
                    item.Devtype = UdevLibraryLoader.DeviceGetDevtype(device);
                    // IsInitialized is true only when udev answers exactly 1.
                    item.IsInitialized = UdevLibraryLoader.DeviceGetIsInitialized(device) == 1;
                    // Called last so that it sees every field set above.
                    item.ComputeIdentity();
                }
                finally
                {
                    if (device != IntPtr.Zero)
                    {
                        UdevLibraryLoader.DeviceUnref(device);
                    }
                }
            }
        }
        catch
        {
        }
        finally
        {
            if (enumerator != IntPtr.Zero)
            {
                UdevLibraryLoader.EnumerateUnref(enumerator);
            }
        }
        UpdateDevices(list);
    }

    private void UpdateDevices(List<HardwareIdentifier> identifiers)
    {
        // Builds the new list first and swaps it in under the same lock, so GetJoysticks never
        // sees a half-built list.
        List<HardwareJoystick> list = new List<HardwareJoystick>();
        lock (devices)
        {
            for (int i = 0; i < identifiers.Count; i++)
            {
                HardwareIdentifier identifier = identifiers[i];
                if (identifier == null)
                {
                    continue;
                }
                // A device that already exists keeps its object, so its state survives a rescan.
                JoystickDevice existing = FindExistingDevice(devices, identifier);
                if (existing != null)
                {
                    list.Add(existing);
                    continue;
                }
                DeviceFilter deviceFilter = new DeviceFilter(identifier);
                // A new wrapper that fails to connect is disposed right away and is not listed.
                if (deviceFilter.IsConnected)
                {
                    list.Add(deviceFilter);
                }
                else
                {
                    deviceFilter.Dispose();
                }
            }
            // Devices that are no longer found are disposed, which closes their nodes.
            for (int j = 0; j < devices.Count; j++)
            {
                if (!list.Contains(devices[j]))
                {
                    devices[j].Dispose();
                }
            }
            devices.Clear();
            for (int j = 0; j < list.Count; j++)
            {
                devices.Add(list[j]);
            }
        }
    }

    private void OnDevicesChanged()
    {
        EnumerateDevices(udevContext);
        // Handlers run on the thread that called ProcessEvents, after the device list has been
        // rebuilt.
        if (deviceChanged != null)
        {
            deviceChanged();
        }
    }

    private JoystickDevice FindExistingDevice(List<HardwareJoystick> list, HardwareIdentifier identifier)
    {
        if (list == null || identifier == null)
        {
            return null;
        }
        for (int i = 0; i < list.Count; i++)
        {
            // Entries that are not JoystickDevice are skipped and can never match.
            JoystickDevice joystickDevice = list[i] as JoystickDevice;
            if (joystickDevice != null && joystickDevice.Matches(identifier))
            {
                return joystickDevice;
            }
        }
        return null;
    }

    private static bool IsJoystick(IntPtr device)
    {
        // Three checks in order: the udev property, then a js0 to js31 child node, then the vendor
        // and product pair.
        if (HasJoystickProperty(device))
        {
            return true;
        }
        for (int i = 0; i < 32; i++)
        {
            // Any nonempty dev attribute counts; 32 names are tried, js0 through js31.
            string text = UdevLibraryLoader.DeviceGetSysattrValue(device, "js" + i + "/dev");
            if (!string.IsNullOrEmpty(text))
            {
                return true;
            }
        }
        try
        {
            ushort vendor = (ushort)Convert.ToInt32((string)UdevLibraryLoader.DeviceGetSysattrValue(device, "id/vendor"), 16);
            ushort product = (ushort)Convert.ToInt32((string)UdevLibraryLoader.DeviceGetSysattrValue(device, "id/product"), 16);
            return DeviceFilter.IsSupportedDevice(vendor, product);
        }
        catch
        {
            return false;
        }
    }

    private static bool HasJoystickProperty(IntPtr device)
    {
        string text = UdevLibraryLoader.DeviceGetPropertyValue(device, "ID_INPUT_JOYSTICK");
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }
        // Only a positive integer counts, so "1" passes, while "0" and non-numeric text fail.
        if (!int.TryParse(text, out var result))
        {
            return false;
        }
        return result > 0;
    }

    private void MonitorThreadLoop()
    {
        while (!stopRequested)
        {
            // Each pass drains every event that is ready, then sleeps, so new devices are seen
            // with up to about 250 ms delay.
            PollMonitor(monitorHandle, monitor);
            Thread.Sleep(250);
        }
    }

    private void PollMonitor(int handle, IntPtr monitorPtr)
    {
        // Holds the queue lock for the whole drain, so ProcessEvents waits while events are being
        // read.
        lock (pendingEvents)
        {
            LibC.FdZero(fdSetBuffer);
            while (true)
            {
                // The fd is set again on each pass because select rewrites the set in place to
                // show only ready descriptors.
                LibC.FdSet(handle, fdSetBuffer);
                // The first argument is the highest descriptor plus one, so a handle of 7 makes
                // select check descriptors 0 to 7.
                if (LibC.Select(handle + 1, fdSetBuffer, IntPtr.Zero, IntPtr.Zero, timeoutBuffer) < 0)
                {
                    break;
                }
                // Not readable means the monitor holds no more events, so this drain ends.
                if (!LibC.FdIsSet(handle, fdSetBuffer))
                {
                    break;
                }
                IntPtr device = UdevLibraryLoader.MonitorReceiveDevice(monitorPtr);
                if (device == IntPtr.Zero)
                {
                    break;
                }
                DeviceEndpoint item = new DeviceEndpoint(UdevLibraryLoader.DeviceGetDevnode(device), UdevLibraryLoader.DeviceGetSubsystem(device), UdevLibraryLoader.DeviceGetDevtype(device), UdevLibraryLoader.DeviceGetAction(device));
                pendingEvents.Enqueue(item);
                // Devnode, subsystem, devtype and action are read into the endpoint before the
                // udev device is unreferenced.
                UdevLibraryLoader.DeviceUnref(device);
            }
        }
    }

    private void StopThread(bool wait)
    {
        if (thread == null)
        {
            return;
        }
        stopRequested = true;
        if (wait)
        {
            // With wait set, blocks until the monitor thread's loop has seen stopRequested and
            // returned.
            while (thread.IsAlive)
            {
            }
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    ~LinuxGamepadWatcher()
    {
        Dispose(false);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (disposed)
        {
            return;
        }
        // Device wrappers are disposed only on an explicit Dispose; the finalizer path still stops
        // the thread and releases the udev context.
        if (disposing)
        {
            for (int i = 0; i < devices.Count; i++)
            {
                if (devices[i] != null)
                {
                    devices[i].Dispose();
                }
            }
            devices.Clear();
        }
        StopThread(true);
        if (udevContext != IntPtr.Zero)
        {
            UdevLibraryLoader.UdevUnref(udevContext);
        }
        // Set last so that a second call returns at once and does not release the context twice.
        disposed = true;
    }
}
