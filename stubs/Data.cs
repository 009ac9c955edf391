// Stand-in for the host (the input system's core library): its settings and controller maps.
using System;
using Rewired.Data.Mapping;

namespace Rewired.Data {
    public class ConfigVars {
        public UpdateLoopType updateLoop = UpdateLoopType.Update;
        public bool useNativeMouse;
        public bool useEnhancedDeviceSupport = true;

        // The host keeps this setting per platform; the stand-in runs on one.
        public bool GetPlatformVar_useNativeMouse() {
            return useNativeMouse;
        }
    }

    public class UserData {
        private readonly ConfigVars configVars = new ConfigVars();

        public ConfigVars ConfigVars { get { return configVars; } }
    }

    /// <summary>
    /// The map that tells an input manager where each of a controller's axes and buttons reads from.
    /// </summary>
    public class HardwareJoystickMap_InputManager {
        public Identifier hardwareMapIdentifier;
        public string controllerName;
        public bool isUnknownController;
        public bool useSystemName;
        public int axisCount;
        public int buttonCount;
        public HardwareJoystickMap.Platform map;

        // The game side gets its own copy, so renaming it there leaves the input manager's alone.
        public HardwareJoystickMap_InputManager ToGameHardwareControllerMap() {
            return (HardwareJoystickMap_InputManager)MemberwiseClone();
        }

        public class Identifier {
            public Guid guid;
        }
    }
}

namespace Rewired.Data.Mapping {
    public static class HardwareJoystickMap {
        public abstract class Platform {
            public InputPlatform platform;
        }

        public class Platform_Linux_Base : Platform {
            public Axis[] Axes_orig;
            public Button[] Buttons_orig;

            public Platform_Linux_Base() {
                platform = InputPlatform.Linux;
            }

            public class Axis {
                public HardwareElementSourceTypeWithHat sourceType;
                public int sourceAxis;
                public int sourceButton;
                public Pole buttonAxisContribution;
                public int sourceHat;
                public AxisDirection sourceHatDirection;
                public AxisRange sourceHatRange;
                public bool invert;
            }

            public class Button {
                public HardwareElementSourceTypeWithHat sourceType;
                public int sourceButton;
                public bool ignoreIfButtonsActive;
                public int[] ignoreIfButtonsActiveButtons;
                public bool requireMultipleButtons;
                public int[] requiredButtons;
                public int sourceAxis;
                public float axisDeadZone;
                public Pole sourceAxisPole;
                public int sourceHat;
                public HatDirection sourceHatDirection;
                public HatType sourceHatType;
            }
        }
    }
}
