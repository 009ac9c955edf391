#if UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER // Only Unity 5.0 or later

using UnityEngine;

using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Utils;

internal class StickAngleSource : InputEventBase {

    public readonly int KeyCodeY;

    private int valueY;

    private AxisCalibration absInfoX;
    private AxisCalibration absInfoY;
    private float preInitTime;
    private bool preInit;

    public int Angle {
        get {
            int result;
            if (StateValue == 0 && valueY == 0) return -1;
            result = (int)(System.Math.Atan2(StateValue, (valueY * -1)) * 180 / System.Math.PI);
            if (result < 0) result += 360; // remap negative degrees
            return result * 100; // axis range is 0 to 36000
        }
    }

    public StickAngleSource(int keyCodeX, int keyCodeY, NativeRecord absInfoX, NativeRecord absInfoY) : base(keyCodeX) {

        this.KeyCodeY = keyCodeY;

        this.absInfoX = (AxisCalibration)absInfoX;
        this.absInfoY = (AxisCalibration)absInfoY;

        float timeStamp = ReInput.realTime;
        UpdateAxis(0, 0, timeStamp);
        UpdateAxis(0, 1, timeStamp);

        this.preInitTime = ReInput.time.unscaledTime + 1; // 1 second delay until the first update
        this.preInit = true;
    }

    public void UpdateAxis(int value, int axis, float timeStamp) {

        if (preInit) { // discard initial events
            if (ReInput.time.unscaledTime > preInitTime) {
                preInit = false;
            } else {
                return;
            }
        }

        if (value != 0) {
            if (!IsActive) {
                IsActive = true;
            }
        }

        if (axis == 0) {
            StateValue = value;
        }
        else {
            valueY = value;
        }
    }
}

#endif // UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER
