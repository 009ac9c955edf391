#if UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER // Only Unity 5.0 or later

using System;
using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Utils;

internal class AxisCalibration {

    public readonly bool IsAbsolute;
    public readonly int Min;
    public readonly int Max;
    public int Fuzz; // to eliminate tiny, non-zero values (%x). Meant to eliminate noisy movements from joysticks at rest. 
    public int Flat; // for dead zones
    public readonly int Resolution; // defines the units size or data resolution (e.g. units per millimeter)
    public readonly int Zero;

    public static AxisCalibration Create(int min, int max, int fuzz, int flat, int resolution) {
        return new AxisCalibration(min, max, fuzz, flat, resolution);
    }

    // Represents an empty value
    public static AxisCalibration CreateEmpty() {
        return new AxisCalibration();
    }

    private AxisCalibration() {
        this.IsAbsolute = false;
    }

    private AxisCalibration(int min, int max, int fuzz, int flat, int resolution) {
        this.IsAbsolute = true;
        this.Min = min;
        this.Max = max;
        this.Fuzz = fuzz;
        this.Flat = flat;
        this.Resolution = resolution;
        if (min >= max) {
            min = -32768;
            max = 32767;
        }
        if (min < 0 && max > 0) {
            this.Zero = max + 1 + min >> 1;
        } else {
            if (min >= max || max <= 0) {
                this.Zero = 0;
            } else {
                this.Zero = max + 1 >> 1;
            }
        }
    }

    public override string ToString() {
        string result = "";
        if (IsAbsolute) {
            result = "isAbsolute: " + IsAbsolute
                    + " Min: " + Min
                    + " Max: " + Max
                    + " Zero: " + Zero
                    + " Fuzz: " + Fuzz
                    + " Flat: " + Flat
                    + " Res: " + Resolution;
        } else {
            return "isAbsolute: " + IsAbsolute;
        }
        return result;
    }

    public static implicit operator AxisCalibration(NativeRecord source) {
        if (source == null) return null;

        return Create(source.Minimum, source.Maximum, source.Fuzz, source.Flat, source.Resolution);
    }
}

#endif // UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER
