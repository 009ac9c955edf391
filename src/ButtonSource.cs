#if UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER // Only Unity 5.0 or later

using UnityEngine;

using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Utils;

internal class ButtonSource : InputEventBase {

    private ButtonLoopSet loopSet;

    public bool Pressed {
        get {
            return loopSet.Current.effectiveValue[0];
        }
    }

    public ButtonSource(int keyCode, int initialValue) : base(keyCode) {
        loopSet = new ButtonLoopSet(ReInput.UserData.ConfigVars.updateLoop, 1);
        
        UpdateValue(initialValue, ReInput.realTime);
    }

    public void ChangeUpdateLoop(UpdateLoopType loopType) {
        loopSet.SetUpdateLoop(loopType);
    }

    public void ResetWasTrueThisFrame() {
        loopSet.Current.ClearWasTrueThisFrame();
    }

    public void UpdateValue(int x, float timeStamp) {
        
        StateValue = x;
        if(!IsActive && x > 0) {
            IsActive = true;
        }
        loopSet.SetValue(0, x > 0, timeStamp);
    }
}

#endif // UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER
