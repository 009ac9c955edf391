/*
 * Runs the pad once through a hand-written map and checks how each kind of map rule turns the
 * pad's raw buttons, stick and hat into controller values. MappedPad does the run: it starts a
 * testbed pad with scripted events and a Host given Map, then waits on a mapped value and keeps
 * that ControllerDataUpdater. xUnit builds one MappedPad through IClassFixture and hands it to
 * every MapRuleTests fact, so each fact only reads a slice of Data.
 */
using System;
using Rewired;
using Rewired.Data;
using Rewired.Data.Mapping;
using Xunit;
using Axis = Rewired.Data.Mapping.HardwareJoystickMap.Platform_Linux_Base.Axis;
using Button = Rewired.Data.Mapping.HardwareJoystickMap.Platform_Linux_Base.Button;

/// <summary>
/// The pad read through a map of the tests' own (a known controller), with buttons 0 and 1 down,
/// the left stick right and the hat up and right (4500).
/// </summary>
public class MappedPad {
    /// <summary>
    /// Read before the host and the testbed are disposed at the end of the constructor.
    /// </summary>
    public readonly ControllerDataUpdater Data;

    public MappedPad() {
        string events = "E: 0.000000 0000 0000 0\nE: 2.000000 0001 0130 1\nE: 2.000000 0001 0131 1\nE: 2.000000 0003 0000 32767\n" +
            "E: 2.000000 0003 0010 1\nE: 2.000000 0003 0011 -1\nE: 2.000000 0000 0000 0\n";
        using (new Testbed().AddPad(events: events))
        using (var host = new Host(Map)) {
            BridgedController pad = host.Connected[0];
            // Map's button 0 is the 8-way up-right hat, so this waits for the hat (x 1, y -1) to
            // be read, not for raw button 0.
            Assert.True(host.RunUntil(() => host.Read(pad).buttonValues[0]));
            Data = host.Read(pad);
        }
    }

    /// <summary>
    /// The position in Axes_orig and Buttons_orig is the controller's axis or button number that
    /// the facts check. The source numbers are the pad's raw elements: raw buttons 0 and 1 are
    /// BTN_SOUTH and BTN_EAST (both pressed), and raw axis 0 is the left stick X.
    /// </summary>
    private static HardwareJoystickMap_InputManager Map(BridgedControllerHWInfo info) {
        var map = new HardwareJoystickMap.Platform_Linux_Base {
            Axes_orig = new[] {
                new Axis { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = 0, buttonAxisContribution = Pole.Negative },
                new Axis { sourceType = HardwareElementSourceTypeWithHat.Button, sourceButton = 2 },
                new Axis { sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHatDirection = AxisDirection.Vertical },
                new Axis { sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHatDirection = AxisDirection.Horizontal, sourceHatRange = AxisRange.Negative },
                new Axis { sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHatDirection = AxisDirection.Horizontal, invert = true },
            },
            Buttons_orig = new[] {
                Hat(HatDirection.UpRight, HatType.EightWay), Hat(HatDirection.Up, HatType.EightWay),
                Hat(HatDirection.Up, HatType.FourWay), Hat(HatDirection.Right, HatType.FourWay), Hat(HatDirection.Down, HatType.FourWay),
                new Button { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = 0, axisDeadZone = 0.5f },
                new Button { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = 0, axisDeadZone = 0.5f, sourceAxisPole = Pole.Negative },
                new Button { sourceType = HardwareElementSourceTypeWithHat.Axis, sourceAxis = 1 },
                new Button { sourceType = HardwareElementSourceTypeWithHat.Button, requireMultipleButtons = true, requiredButtons = new[] { 0, 1 } },
                new Button { sourceType = HardwareElementSourceTypeWithHat.Button, requireMultipleButtons = true, requiredButtons = new[] { 0, 2 } },
                new Button { sourceType = HardwareElementSourceTypeWithHat.Button, ignoreIfButtonsActive = true, ignoreIfButtonsActiveButtons = new[] { 1 } },
                new Button { sourceType = HardwareElementSourceTypeWithHat.Button, ignoreIfButtonsActive = true, ignoreIfButtonsActiveButtons = new[] { 2 } },
            }
        };
        return new HardwareJoystickMap_InputManager {
            hardwareMapIdentifier = new HardwareJoystickMap_InputManager.Identifier { guid = Guid.NewGuid() },
            controllerName = "Test Map", axisCount = map.Axes_orig.Length, buttonCount = map.Buttons_orig.Length, map = map
        };
    }

    private static Button Hat(HatDirection direction, HatType type) {
        return new Button { sourceType = HardwareElementSourceTypeWithHat.Hat, sourceHatDirection = direction, sourceHatType = type };
    }
}

public class MapRuleTests : IClassFixture<MappedPad> {
    private readonly ControllerDataUpdater data;

    public MapRuleTests(MappedPad pad) {
        data = pad.Data;
    }

    [Fact]
    public void EightWayHatsMatchExactlyAndFourWayHatsWithinAQuarterTurn() {
        // The hat is up-right. Button 0 (8-way up-right) matches exactly, but button 1 (8-way up)
        // does not. The 4-way up and right buttons both count up-right; down does not. [0..5]
        // takes buttons 0 to 4.
        Assert.Equal(new[] { true, false, true, true, false }, data.buttonValues[0..5]);
    }

    [Fact]
    public void HatsAsAxesHonourRangeAndInvert() {
        // Up gives +1 on the vertical axis. Right is +1 on the horizontal axis, so the Negative
        // range gives 0 and invert gives -1.
        Assert.Equal(new[] { 1f, 0f, -1f }, data.axisValues[2..5]);
    }

    [Fact]
    public void ButtonsAsAxesGiveTheirPoleWhenPressed() {
        // Raw button 0 is down and the Negative pole makes it -1; raw button 2 is never pressed,
        // so it gives 0.
        Assert.Equal(new[] { -1f, 0f }, data.axisValues[0..2]);
    }

    [Fact]
    public void AxesAsButtonsNeedToPassTheDeadZoneOnTheirPole() {
        // Stick X at 32767 reads 1, past the 0.5 dead zone: true on the positive pole, false on
        // the negative. Raw axis 1 is never moved.
        Assert.Equal(new[] { true, false, false }, data.buttonValues[5..8]);
    }

    [Fact]
    public void RequiredButtonsMustAllBeDownAndIgnoredOnesMustBeUp() {
        // Raw buttons 0 and 1 are down and 2 is up, so {0, 1} gives true and {0, 2} false. Both
        // ignore rules read raw button 0, sourceButton's default: ignoring while 1 is down gives
        // false, ignoring while 2 is down gives true.
        Assert.Equal(new[] { true, false, false, true }, data.buttonValues[8..12]);
    }
}
