// Stand-in for the host (the input system's core library): the interfaces and the initializer base
// that a platform plug-in implements.
using System;
using System.Collections.Generic;
using Rewired.Data;
using Rewired.Dev.Tools;

namespace Rewired.Interfaces {
    public interface IInputSource {
        event Action DeviceChangedEvent;
        void Update();
        void UpdateDevices(UpdateLoopType updateLoop);
        void UpdateFinished();
        IList<T> GetJoysticks<T>();
    }

    public interface IInputManagerJoystickPublic {
        int rewiredId { get; }
        int inputManagerId { get; }
        void SetVibration(float amount, int motorIndex);
    }

    public interface IUnifiedMouseSource { }

    public interface IUnifiedKeyboardSource { }
}

namespace Rewired.Dev.Tools {
    // The host's editor tooling drives it; the plug-in's files call none of its members.
    public interface IElementIdentifierTool { }
}

namespace Rewired.Platforms {
    public enum Platform { Unknown, Linux }

    public abstract class PlatformInitializer {
        // Answers the platform's input manager, or null where the host keeps its own input.
        public abstract object Initialize(ConfigVars configVars);
        public abstract IElementIdentifierTool CreateTool(string inputSourceString);
    }
}
