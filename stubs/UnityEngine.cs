// Stand-in for the host (Unity): the clock behind the input system's times. Not Unity's code.
using System.Diagnostics;

namespace UnityEngine {
    public static class Time {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }

        // Unity holds this at the start of the frame; with no frames here it is the real time.
        public static float unscaledTime { get { return realtimeSinceStartup; } }
    }
}
