using Rewired.Dev.Tools;

/// <summary>
/// The element identifier tool that the initializer hands the host's editor tooling. The host
/// reads Linux joysticks through the input manager, so the tool adds nothing of its own.
/// </summary>
internal class LinuxJoystickElementIdentifier_Internal : IElementIdentifierTool {
}
