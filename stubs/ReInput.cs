// Stand-in for the host (the input system's core library inside Unity): its entry points, logger
// and shared enums, only as far as the plug-in and its example call them.
using System;
using System.Threading;
using Rewired.Data;
using Rewired.Data.Mapping;
using Rewired.Platforms;
using Rewired.Utils;

namespace Rewired {
    public static class ReInput {
        private static readonly UserData userData = new UserData();
        private static readonly TimeSource timeSource = new TimeSource();
        private static int lastJoystickId = -1;

        public static float realTime { get { return UnityEngine.Time.realtimeSinceStartup; } }
        public static TimeSource time { get { return timeSource; } }
        public static UserData UserData { get { return userData; } }
        public static Platform currentPlatform { get { return UnityTools.platform; } }

        public static int GetNewJoystickId() {
            return Interlocked.Increment(ref lastJoystickId);
        }

        /// <summary>
        /// The plain map of an unknown controller: axis i reads raw axis i, button i raw button i,
        /// and hat h direction d is button 128 + 8h + d. Other slots read nothing.
        /// </summary>
        public static HardwareJoystickMap_InputManager GetHardwareJoystickMap_InputManager(BridgedControllerHWInfo info) {
            // This stub gives every device the unknown-controller map, even one the real library
            // would recognize and give a map of its own.
            var linuxMap = new HardwareJoystickMap.Platform_Linux_Base();
            int hatCount = info.hardwareHatCount;
            int buttonCount = Math.Max(info.hardwareButtonCount, hatCount > 0 ? 128 + 8 * hatCount : 0);
            linuxMap.Axes_orig = new HardwareJoystickMap.Platform_Linux_Base.Axis[info.hardwareAxisCount];
            for (int i = 0; i < linuxMap.Axes_orig.Length; i++) {
                linuxMap.Axes_orig[i] = new HardwareJoystickMap.Platform_Linux_Base.Axis { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = i };
            }
            linuxMap.Buttons_orig = new HardwareJoystickMap.Platform_Linux_Base.Button[buttonCount];
            for (int i = 0; i < buttonCount; i++) {
                var button = new HardwareJoystickMap.Platform_Linux_Base.Button();
                if (i >= 128 && i < 128 + 8 * hatCount) {
                    button.sourceType = HardwareElementSourceTypeWithHat.Hat;
                    button.sourceHat = (i - 128) / 8;
                    button.sourceHatDirection = (HatDirection)((i - 128) % 8);
                    button.sourceHatType = HatType.EightWay;
                } else if (i < info.hardwareButtonCount) {
                    button.sourceType = HardwareElementSourceTypeWithHat.Button;
                    button.sourceButton = i;
                }
                linuxMap.Buttons_orig[i] = button;
            }
            return new HardwareJoystickMap_InputManager {
                hardwareMapIdentifier = new HardwareJoystickMap_InputManager.Identifier { guid = Guid.Empty },
                controllerName = "Unknown Controller",
                isUnknownController = true,
                useSystemName = true,
                axisCount = linuxMap.Axes_orig.Length,
                buttonCount = buttonCount,
                map = linuxMap
            };
        }

        public class TimeSource {
            public float unscaledTime { get { return UnityEngine.Time.unscaledTime; } }
        }
    }

    public static class Logger {
        public static void Log(string message) { Console.WriteLine(message); }
        public static void LogWarning(string message) { Console.Error.WriteLine("Warning: " + message); }
        public static void LogError(string message) { Console.Error.WriteLine("Error: " + message); }
    }

    [AttributeUsage(AttributeTargets.All)]
    public class CustomObfuscationAttribute : Attribute {
        public bool rename = true;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CustomClassObfuscationAttribute : Attribute {
        public bool renamePrivateMembers;
        public bool renamePubIntMembers;
    }

    [Flags]
    public enum UpdateLoopType { Update = 1, FixedUpdate = 2, OnGUI = 4 }

    public enum InputSource { Linux = 7 }

    public enum InputPlatform { Linux = 9 }

    public enum ControlDeviceType { Unknown, Gamepad, Joystick, Wheel }

    public enum HardwareElementSourceTypeWithHat { None, Axis, Button, Hat }

    public enum AxisDirection { Vertical, Horizontal }

    public enum AxisRange { Full, Positive, Negative }

    public enum Pole { Positive, Negative }

    public enum HatDirection { Up, UpRight, Right, DownRight, Down, DownLeft, Left, UpLeft }

    public enum HatType { FourWay, EightWay }

    public struct PidVid {
        public readonly ushort vendorId;
        public readonly ushort productId;

        public PidVid(ushort vendorId, ushort productId) {
            this.vendorId = vendorId;
            this.productId = productId;
        }

        // The DirectInput form: product and vendor id in the first field, then "PIDVID".
        public Guid ToProductGuid() {
            return new Guid((uint)(productId << 16 | vendorId), 0, 0, 0, 0, 0x50, 0x49, 0x44, 0x56, 0x49, 0x44);
        }
    }

    public abstract class Controller {
        // What a special device adds to a plain controller; no Linux joystick has one.
        public abstract class Extension { }
    }
}
