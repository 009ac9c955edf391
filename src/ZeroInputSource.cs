#if UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER // Only Unity 5.0 or later

using UnityEngine;

using Rewired;
using Rewired.Config;
using Rewired.Data;
using Rewired.Utils;

internal class ZeroInputSource : InputEventBase {
    public ZeroInputSource() : base(0) {}
}

#endif // UNITY_5_0 || UNITY_5_1 || UNITY_5_2 || UNITY_5_3_OR_NEWER
