// The example host: does the input system's part in loading the Linux plug-in and no more. It
// starts the plug-in, runs its frames for the seconds given (5 by default), prints what the
// joysticks do, and shuts it down. Motor 0 of a joystick follows its first button.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Rewired;
using Rewired.Platforms;
using Rewired.Utils.Platforms.Linux;

int seconds = args.Length > 0 ? int.Parse(args[0]) : 5;

// .NET looks a DllImport symbol up in the library it loaded itself, which skips a preloaded
// library such as umockdev's; the plug-in's "libc" is therefore mapped to the process's own
// symbols, where the preloaded ones come first.
NativeLibrary.SetDllImportResolver(typeof(Main).Assembly,
    (name, assembly, path) => name == "libc" ? NativeLibrary.GetMainProgramHandle() : IntPtr.Zero);

var initializer = (PlatformInitializer)Main.GetPlatformInitializer();
var manager = (PlatformInputManager)initializer.Initialize(ReInput.UserData.ConfigVars);
if (manager == null) {
    Console.WriteLine("No Linux input manager: the host keeps its own input.");
    return 1;
}

var joysticks = new Dictionary<int, (BridgedController controller, ControllerDataUpdater data, ControllerDataUpdater last)>();
manager.DeviceConnectedEvent += controller => {
    joysticks[controller.sourceJoystick.rewiredId] = (controller, new ControllerDataUpdater(controller.axisCount, controller.buttonCount),
        new ControllerDataUpdater(controller.axisCount, controller.buttonCount));
    Console.WriteLine($"Connected: {controller.productName} ({controller.hw_systemDeviceName}), joystick {controller.sourceJoystick.rewiredId}, " +
        $"system id {controller.sourceJoystick.inputManagerId}, vendor {controller.hw_pidVid.vendorId:x4}, product {controller.hw_pidVid.productId:x4}, " +
        $"{controller.hardwareAxisCount} axes, {controller.hardwareButtonCount} buttons, {controller.hardwareHatCount} hats, " +
        $"{controller.hw_localVibrationMotorCount} motors");
};
manager.DeviceDisconnectedEvent += e => {
    joysticks.Remove(e.joystickId);
    Console.WriteLine($"Disconnected: joystick {e.joystickId}");
};
manager.UpdateControllerInfoEvent += e =>
    Console.WriteLine($"Controller info: joystick {e.joystick.rewiredId}, system id {e.joystick.inputManagerId}");

manager.Initialize();
Action<int, ControllerDataUpdater> pull = manager.GetInputDataUpdateDelegate();
DateTime end = DateTime.UtcNow.AddSeconds(seconds);
while (DateTime.UtcNow < end) {
    manager.Update(UpdateLoopType.Update);
    foreach (var (controller, data, last) in joysticks.Values) {
        var joystick = controller.sourceJoystick;
        pull(joystick.inputManagerId, data);
        for (int i = 0; i < data.axisCount; i++) {
            if (data.axisValues[i] == last.axisValues[i]) continue;
            Console.WriteLine($"Joystick {joystick.rewiredId} axis {i}: {data.axisValues[i]:0.###}");
            last.axisValues[i] = data.axisValues[i];
        }
        for (int i = 0; i < data.buttonCount; i++) {
            if (data.buttonValues[i] == last.buttonValues[i]) continue;
            Console.WriteLine($"Joystick {joystick.rewiredId} button {i}: {(data.buttonValues[i] ? "down" : "up")}");
            last.buttonValues[i] = data.buttonValues[i];
            if (i == 0) joystick.SetVibration(data.buttonValues[i] ? 1f : 0f, 0);
        }
    }
    Thread.Sleep(16);
}
manager.OnDestroy();
Console.WriteLine("Shut down.");
return 0;
