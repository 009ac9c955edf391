using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Rewired.Data;
using Rewired.Interfaces;
using Rewired.Platforms;
using Rewired.Utils.Platforms.Linux;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// An umockdev testbed of this process's own (the test host runs with umockdev's preload), with
/// the stand-in devices of stubs/ or small ones of a test's own.
/// </summary>
internal sealed class Testbed : IDisposable {
    private const string Umockdev = "libumockdev.so.0";
    public static string PadPath(int n = 7) {
        return "/sys/devices/platform/stand-in-usb/usb1/1-1/1-1:1.0/0003:1234:5678.0001/input/input" + n + "/event" + n;
    }

    [DllImport(Umockdev)] private static extern IntPtr umockdev_testbed_new();
    [DllImport(Umockdev)] private static extern bool umockdev_testbed_add_from_string(IntPtr testbed, string description, IntPtr error);
    [DllImport(Umockdev)] private static extern bool umockdev_testbed_load_ioctl(IntPtr testbed, string node, string file, IntPtr error);
    [DllImport(Umockdev)] private static extern bool umockdev_testbed_load_evemu_events(IntPtr testbed, string node, string file, IntPtr error);
    [DllImport(Umockdev)] private static extern bool umockdev_testbed_load_script(IntPtr testbed, string node, string file, IntPtr error);
    [DllImport(Umockdev)] private static extern void umockdev_testbed_uevent(IntPtr testbed, string syspath, string action);
    [DllImport(Umockdev)] private static extern void umockdev_testbed_remove_device(IntPtr testbed, string syspath);
    [DllImport("libgobject-2.0.so.0")] private static extern void g_object_unref(IntPtr instance);

    private readonly IntPtr testbed;
    private readonly List<string> files = new List<string>();

    static Testbed() {
        // The plug-in's libc calls must reach umockdev's preloaded symbols (see stubs/ and the README).
        NativeLibrary.SetDllImportResolver(typeof(Main).Assembly,
            (name, assembly, path) => name == "libc" ? NativeLibrary.GetMainProgramHandle() : IntPtr.Zero);
    }

    public Testbed() {
        testbed = umockdev_testbed_new();
    }

    public static string Stub(string name) {
        return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "stubs", name));
    }

    /// <summary>
    /// The stand-in pad of stubs/ on /dev/input/eventN, with its ioctl answers and the given events.
    /// </summary>
    public Testbed AddPad(int n = 7, string events = null, bool withParents = true) {
        string description = Stub("pad.umockdev").Replace("event7", "event" + n).Replace("input7", "input" + n);
        // Without its parents: the event node and its input device alone, under the USB parents already there.
        if (!withParents) description = string.Join("\n\n", description.Split("\n\n").Take(2));
        return Add(description, n, Stub("pad.ioctl").Replace("event7", "event" + n), events);
    }

    public Testbed Add(string description, int n, string ioctl = null, string events = null) {
        Assert.True(umockdev_testbed_add_from_string(testbed, description, IntPtr.Zero));
        string node = "/dev/input/event" + n;
        if (ioctl != null) Assert.True(umockdev_testbed_load_ioctl(testbed, node, Write(ioctl), IntPtr.Zero));
        if (events != null) Assert.True(umockdev_testbed_load_evemu_events(testbed, node, Write(events), IntPtr.Zero));
        return this;
    }

    public void Script(int n, byte[] script) {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, script);
        files.Add(file);
        Assert.True(umockdev_testbed_load_script(testbed, "/dev/input/event" + n, file, IntPtr.Zero));
    }

    public void Uevent(string syspath, string action) {
        umockdev_testbed_uevent(testbed, syspath, action);
    }

    public void Remove(string syspath) {
        umockdev_testbed_uevent(testbed, syspath, "remove");
        umockdev_testbed_remove_device(testbed, syspath);
        umockdev_testbed_remove_device(testbed, syspath.Substring(0, syspath.LastIndexOf('/')));
    }

    private string Write(string text) {
        string file = Path.GetTempFileName();
        File.WriteAllText(file, text);
        files.Add(file);
        return file;
    }

    public void Dispose() {
        g_object_unref(testbed);
        foreach (string file in files) File.Delete(file);
    }
}

/// <summary>
/// Does the host's part: the initializer's manager (or one with a map of the test's own), its
/// connection events and its data delegate.
/// </summary>
internal sealed class Host : IDisposable {
    public readonly PlatformInputManager Manager;
    public readonly List<BridgedController> Connected = new List<BridgedController>();
    public readonly List<int> Disconnected = new List<int>();
    public readonly List<IInputManagerJoystickPublic> Info = new List<IInputManagerJoystickPublic>();

    public Host(Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager> map = null) {
        Manager = map == null
            ? (PlatformInputManager)((PlatformInitializer)Main.GetPlatformInitializer()).Initialize(ReInput.UserData.ConfigVars)
            : new JoystickInputManager(ReInput.UserData.ConfigVars, map, ReInput.GetNewJoystickId, true, false, false, true);
        Manager.DeviceConnectedEvent += Connected.Add;
        Manager.DeviceDisconnectedEvent += e => Disconnected.Add(e.joystickId);
        Manager.UpdateControllerInfoEvent += e => Info.Add(e.joystick);
        Manager.Initialize();
    }

    public ControllerDataUpdater Read(BridgedController controller) {
        var data = new ControllerDataUpdater(controller.axisCount, controller.buttonCount);
        Manager.GetInputDataUpdateDelegate()(controller.sourceJoystick.inputManagerId, data);
        return data;
    }

    /// <summary>
    /// Runs frames, about a hundred a second, until the condition holds or the seconds run out.
    /// </summary>
    public bool RunUntil(Func<bool> condition, double seconds = 3) {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) {
            Manager.Update(UpdateLoopType.Update);
            if (condition()) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    public void Dispose() {
        Manager.OnDestroy();
    }
}
