/*
 * Provides the Linux platform initializer: a static entry point hands out one lazily created
 * instance, whose Initialize builds a native joystick input manager only when running on Linux.
 * The manager receives callbacks into ReInput for hardware joystick maps and new joystick ids. If
 * constructing it throws, a warning is logged and null is returned, the same result as on
 * non-Linux platforms. CreateTool always returns a Linux element identifier.
 */
using System;
using System.ComponentModel;
using Rewired.Data;
using Rewired.Platforms;
using Rewired.Interfaces;
using Rewired.Utils;
using Rewired.Dev.Tools;

namespace Rewired.Utils.Platforms.Linux {
    /// <summary>
    /// Internal use only. Do not call this class directly.
    /// </summary>
    /// <exclude />
    [EditorBrowsable(EditorBrowsableState.Never)]
    [Browsable(false)]
    public static class Main {
        public static object GetPlatformInitializer() {
            return Rewired.InputManagers.Initializer.GetPlatformInitializer();
        }
    }
}

namespace Rewired.InputManagers {
    /// <summary>
    /// Internal use only. Do not call this class directly.
    /// </summary>
    /// <exclude />
    [CustomObfuscation(rename = false)]
    [CustomClassObfuscation(renamePrivateMembers = true, renamePubIntMembers = false)]
    class Initializer : PlatformInitializer {
        private static PlatformInitializer instance;

        /// <summary>
        /// Creates the instance on the first call and returns that same instance afterward.
        /// </summary>
        public static PlatformInitializer GetPlatformInitializer() {
            if(instance == null) instance = new Initializer();
            return instance;
        }

        public override object Initialize(ConfigVars configVars) {
            if(UnityTools.platform == Platform.Linux) {
                try {
                    // The delegates let the manager fetch hardware maps and allocate joystick ids
                    // through ReInput.
                    return new global::JoystickInputManager(configVars,
                                                           new Func<BridgedControllerHWInfo, HardwareJoystickMap_InputManager>(ReInput.GetHardwareJoystickMap_InputManager),
                                                           new Func<int>(ReInput.GetNewJoystickId),
                                                           true,
                                                           configVars.GetPlatformVar_useNativeMouse(),
                                                           false,
                                                           configVars.useEnhancedDeviceSupport);
                } catch {
                    Logger.LogWarning("Unable to initialize Linux native input source. Falling back to Unity input.");
                    // fall back to Unity input
                }
            }
            // Null signals that no native input source was created.
            return null;
        }

        /// <summary>
        /// The input source string is ignored, and each call makes a new identifier.
        /// </summary>
        public override IElementIdentifierTool CreateTool(string inputSourceString) {
            return new LinuxJoystickElementIdentifier_Internal();
        }
    }
}
