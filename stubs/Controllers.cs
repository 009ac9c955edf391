// Stand-in for the host (the input system's core library): the base of a platform input manager
// and what it hands the host about each controller.
using System;
using Rewired.Data;
using Rewired.Interfaces;

namespace Rewired {
    public abstract class PlatformInputManager {
        protected Action _SystemDeviceConnectedEvent;
        protected Action _SystemDeviceDisconnectedEvent;
        protected Action<BridgedController> _DeviceConnectedEvent;
        protected Action<ControllerDisconnectedEventArgs> _DeviceDisconnectedEvent;
        protected Action<UpdateControllerInfoEventArgs> _UpdateControllerInfoEvent;

        public event Action SystemDeviceConnectedEvent { add { _SystemDeviceConnectedEvent += value; } remove { _SystemDeviceConnectedEvent -= value; } }
        public event Action SystemDeviceDisconnectedEvent { add { _SystemDeviceDisconnectedEvent += value; } remove { _SystemDeviceDisconnectedEvent -= value; } }
        public event Action<BridgedController> DeviceConnectedEvent { add { _DeviceConnectedEvent += value; } remove { _DeviceConnectedEvent -= value; } }
        public event Action<ControllerDisconnectedEventArgs> DeviceDisconnectedEvent { add { _DeviceDisconnectedEvent += value; } remove { _DeviceDisconnectedEvent -= value; } }
        public event Action<UpdateControllerInfoEventArgs> UpdateControllerInfoEvent { add { _UpdateControllerInfoEvent += value; } remove { _UpdateControllerInfoEvent -= value; } }

        public abstract PlatformInputManager primaryInputManager { get; }
        public abstract IInputSource inputSource { get; }
        public abstract InputSource inputSourceType { get; }

        public abstract void Initialize();
        public abstract void Update(UpdateLoopType updateLoop);
        public abstract void OnDestroy();
        public abstract Action<int, ControllerDataUpdater> GetInputDataUpdateDelegate();
        public abstract void UpdateControllerData(int inputManagerId, ControllerDataUpdater data);
        public abstract void SystemDeviceConnected();
        public abstract void SystemDeviceDisconnected();
        public abstract IUnifiedMouseSource GetUnifiedMouseSource();
        public abstract IUnifiedKeyboardSource GetUnifiedKeyboardSource();
    }

    /// <summary>
    /// The values of one controller that the host pulls from an input manager each frame.
    /// </summary>
    public class ControllerDataUpdater {
        public readonly int axisCount;
        public readonly int buttonCount;
        public readonly float[] axisValues;
        public readonly bool[] buttonValues;
        public bool hasReceivedInput;

        public ControllerDataUpdater(int axisCount, int buttonCount) {
            this.axisCount = axisCount;
            this.buttonCount = buttonCount;
            axisValues = new float[axisCount];
            buttonValues = new bool[buttonCount];
        }
    }

    public class BridgedControllerHWInfo {
        public InputSource inputManagerSource;
        public InputSource inputSource;
        public ControlDeviceType deviceType;
        public string hardwareIdentifier;
        public string hw_productName;
        public Guid hw_deviceGuid;
        public PidVid hw_pidVid;
        public int hw_productId;
        public bool hw_isBluetoothDevice;
        public string hw_bluetoothDeviceName;
        public string hw_systemDeviceName;
        public int hardwareAxisCount;
        public int hardwareButtonCount;
        public int hardwareHatCount;
        public bool hw_supportsVibration;
        public int hw_localVibrationMotorCount;
    }

    public class BridgedController : BridgedControllerHWInfo {
        public IInputManagerJoystickPublic sourceJoystick;
        public HardwareJoystickMap_InputManager gameHardwareMap;
        public string instanceName;
        public string productName;
        public int axisCount;
        public int buttonCount;
        public UnknownControllerHat[] unknownControllerHats;
        public Guid controllerTypeGuid;
        public Controller.Extension controllerExtension;
    }

    public class ControllerDisconnectedEventArgs : EventArgs {
        public readonly int joystickId;

        public ControllerDisconnectedEventArgs(int joystickId) {
            this.joystickId = joystickId;
        }
    }

    public class UpdateControllerInfoEventArgs : EventArgs {
        public readonly IInputManagerJoystickPublic joystick;

        public UpdateControllerInfoEventArgs(IInputManagerJoystickPublic joystick) {
            this.joystick = joystick;
        }
    }

    public class UnknownControllerHat {
        public readonly HatButtons buttons;

        public UnknownControllerHat(HatButtons buttons) {
            this.buttons = buttons;
        }

        public class HatButtons {
            // One button index for each direction, Up first and then clockwise.
            public readonly int[] buttonIndices;

            public HatButtons(int[] buttonIndices) {
                this.buttonIndices = buttonIndices;
            }
        }
    }
}
