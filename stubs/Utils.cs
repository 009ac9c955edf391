// Stand-in for the host (the input system's core library): its helpers, native buffer, button
// state per update loop, and table of special devices.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Rewired.Platforms;

namespace Rewired.Utils {
    public static class MathTools {
        public static float ValueInNewRange(float value, float min, float max, float newMin, float newMax) {
            return newMin + (value - min) * (newMax - newMin) / (max - min);
        }

        public static float Clamp01(float value) {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }

        public static int Min(int a, int b) {
            return a < b ? a : b;
        }

        public static float Abs(float value) {
            return value < 0f ? -value : value;
        }
    }

    public static class MiscTools {
        public static Guid CreateGuidHashSHA1(string text) {
            using (SHA1 sha1 = SHA1.Create()) {
                byte[] hash = sha1.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                byte[] guid = new byte[16];
                Array.Copy(hash, guid, 16);
                return new Guid(guid);
            }
        }
    }

    public static class StringTools {
        // Drops control characters and the spaces around the text.
        public static string SanitizeDeviceString(string text) {
            if (text == null) return null;
            var result = new StringBuilder(text.Length);
            foreach (char c in text) {
                if (!char.IsControl(c)) result.Append(c);
            }
            return result.ToString().Trim();
        }
    }

    public static class InputTools {
        // Identifiers compare with no white space in them.
        public static string FormatHardwareIdentifierString(string text) {
            var result = new StringBuilder(text.Length);
            foreach (char c in text) {
                if (!char.IsWhiteSpace(c)) result.Append(c);
            }
            return result.ToString();
        }

        // States run from Up (0) clockwise; the odd ones are diagonals, which a 4-way hat lacks.
        public static bool HandleForced4WayHatsOnUnknownControllers(int state, ref HatType hatType) {
            if (state % 2 != 0) return false;
            hatType = HatType.FourWay;
            return true;
        }
    }

    public static class UnityTools {
        public static Platform platform {
            // Any system other than Linux reads as Unknown in this stub, while the real library
            // names the platform it runs on, such as Windows or macOS.
            get { return RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Platform.Linux : Platform.Unknown; }
        }
    }
}

namespace Rewired.Utils.Classes.Data {
    /// <summary>
    /// Zeroed unmanaged memory, freed with the object.
    /// </summary>
    public class NativeBuffer {
        private readonly IntPtr pointer;
        private readonly int length;

        public int Length { get { return length; } }

        public byte this[int index] {
            get { return Marshal.ReadByte(pointer, index); }
            set { Marshal.WriteByte(pointer, index, value); }
        }

        public NativeBuffer(int length) {
            this.length = length;
            pointer = Marshal.AllocHGlobal(length);
            for (int i = 0; i < length; i++) Marshal.WriteByte(pointer, i, 0);
        }

        ~NativeBuffer() {
            Marshal.FreeHGlobal(pointer);
        }

        public short ReadShort(int offset) {
            return Marshal.ReadInt16(pointer, offset);
        }

        public void Write(short value, int offset) {
            Marshal.WriteInt16(pointer, offset, value);
        }

        public void Write(ushort value, int offset) {
            Marshal.WriteInt16(pointer, offset, (short)value);
        }

        public void Write(int value, int offset) {
            Marshal.WriteInt32(pointer, offset, value);
        }

        public static implicit operator IntPtr(NativeBuffer buffer) {
            return buffer == null ? IntPtr.Zero : buffer.pointer;
        }
    }
}

namespace Rewired.Config {
    /// <summary>
    /// Button values kept apart for each update loop, so that a press seen in one loop's frame is
    /// not cleared by another loop's.
    /// </summary>
    public class ButtonLoopSet {
        private readonly Dictionary<UpdateLoopType, ButtonSet> sets = new Dictionary<UpdateLoopType, ButtonSet>();
        private ButtonSet current;

        public ButtonSet Current { get { return current; } }

        public ButtonLoopSet(UpdateLoopType updateLoops, int buttonCount) {
            foreach (UpdateLoopType loop in new[] { UpdateLoopType.Update, UpdateLoopType.FixedUpdate, UpdateLoopType.OnGUI }) {
                if ((updateLoops & loop) == 0) continue;
                sets[loop] = new ButtonSet(buttonCount);
                if (current == null) current = sets[loop];
            }
        }

        public void SetUpdateLoop(UpdateLoopType updateLoop) {
            ButtonSet set;
            if (sets.TryGetValue(updateLoop, out set)) current = set;
        }

        public void SetValue(int index, bool value, float timeStamp) {
            foreach (ButtonSet set in sets.Values) set.SetValue(index, value);
        }

        public class ButtonSet {
            private readonly bool[] value;
            private readonly bool[] wasTrueThisFrame;

            // Pressed now, or at some point in this frame.
            public readonly bool[] effectiveValue;

            public ButtonSet(int buttonCount) {
                value = new bool[buttonCount];
                wasTrueThisFrame = new bool[buttonCount];
                effectiveValue = new bool[buttonCount];
            }

            public void SetValue(int index, bool pressed) {
                value[index] = pressed;
                if (pressed) wasTrueThisFrame[index] = true;
                effectiveValue[index] = pressed || wasTrueThisFrame[index];
            }

            public void ClearWasTrueThisFrame() {
                for (int i = 0; i < value.Length; i++) {
                    wasTrueThisFrame[i] = false;
                    effectiveValue[i] = value[i];
                }
            }
        }
    }
}

namespace Rewired.HID {
    /// <summary>
    /// Devices that need more than the plain joystick handling. The one entry: a 6-axis controller
    /// (046d:c626) that reports its axes as relative events in -350..350.
    /// </summary>
    public static class SpecialDevices {
        private class Entry {
            public ushort vendorId;
            public ushort productId;
            public bool relativeToAbsolute;
            public float relativeEventTimeout;
            public int relativeMin;
            public int relativeCenter;
            public int relativeMax;
        }

        private static readonly Entry[] entries = {
            new Entry { vendorId = 0x046d, productId = 0xc626, relativeToAbsolute = true, relativeEventTimeout = 0.1f, relativeMin = -350, relativeCenter = 0, relativeMax = 350 }
        };

        private static Entry Find(ushort vendorId, ushort productId) {
            foreach (Entry entry in entries) {
                if (entry.vendorId == vendorId && entry.productId == productId) return entry;
            }
            return null;
        }

        public static bool IsSupportedSpecialDevice(ushort vendorId, ushort productId, string name) {
            return Find(vendorId, productId) != null;
        }

        public static bool RequiresRelativeToAbsoluteAxisConversion(ushort vendorId, ushort productId, string name) {
            Entry entry = Find(vendorId, productId);
            return entry != null && entry.relativeToAbsolute;
        }

        public static float GetRelativeToAbsoluteAxisEventTimeout(ushort vendorId, ushort productId, string name) {
            Entry entry = Find(vendorId, productId);
            return entry != null ? entry.relativeEventTimeout : 0f;
        }

        public static void GetRelativeAxisRanges(ushort vendorId, ushort productId, out int min, out int center, out int max) {
            Entry entry = Find(vendorId, productId);
            min = entry != null ? entry.relativeMin : 0;
            center = entry != null ? entry.relativeCenter : 0;
            max = entry != null ? entry.relativeMax : 0;
        }
    }
}
