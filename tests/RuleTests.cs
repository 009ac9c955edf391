using System;
using System.Linq;
using Rewired;
using Xunit;

/// <summary>
/// The rules the jobs rest on.
/// </summary>
public class RuleTests {
    /// <summary>
    /// An EV_SYN/SYN_REPORT at time zero, placed ahead of each event recording.
    /// </summary>
    private const string Start = "E: 0.000000 0000 0000 0\n";

    [Fact]
    public void AbsoluteAxesScaleToMinusOneToOneAndRestAtZero() {
        AxisInput stick = AxisInput.CreateAbsolute(0, new NativeRecord { Minimum = -32768, Maximum = 32767 });
        AxisInput trigger = AxisInput.CreateAbsolute(2, new NativeRecord { Minimum = 0, Maximum = 255 });
        Assert.Equal(0f, stick.AxisValue);
        stick.ResetState(32767, 0f);
        Assert.Equal(1f, stick.AxisValue);
        stick.ResetState(-32768, 0f);
        Assert.Equal(-1f, stick.AxisValue);
        // Untouched, the unsigned trigger reads -1, the bottom of the scale, not 0 like the signed
        // stick.
        Assert.Equal(-1f, trigger.AxisValue);
        // 128, near the middle of 0..255, is expected to read exactly 0.
        trigger.ResetState(128, 0f);
        Assert.Equal(0f, trigger.AxisValue);
        trigger.ResetState(255, 0f);
        Assert.Equal(1f, trigger.AxisValue);
        // A small signed range rests at its middle, not at the sum of its ends.
        AxisInput small = AxisInput.CreateAbsolute(1, new NativeRecord { Minimum = -1, Maximum = 1 });
        small.ResetState(1, 0f);
        Assert.Equal(1f, small.AxisValue);
    }

    [Fact]
    public void RelativeAxesOfTheSpecialDeviceScaleAndFallBackToCentre() {
        // The recording sends one EV_REL X movement of 175 and a SYN_REPORT, which this device is
        // expected to report as 0.5.
        using (new Testbed().Add(Testbed.Stub("axis6.umockdev"), 8, Testbed.Stub("axis6.ioctl"), Start + "E: 0.100000 0002 0000 175\nE: 0.100000 0000 0000 0\n"))
        using (var host = new Host()) {
            BridgedController device = Assert.Single(host.Connected);
            Assert.Equal(new PidVid(0x046d, 0xc626), device.hw_pidVid);
            Assert.True(host.RunUntil(() => host.Read(device).axisValues[0] != 0f));
            Assert.Equal(0.5f, host.Read(device).axisValues[0]);
            // With no further event, the relative axis must fall back to 0 within one second.
            Assert.True(host.RunUntil(() => host.Read(device).axisValues[0] == 0f, 1));
        }
    }

    [Fact]
    public void DroppedEventsRereadEveryState() {
        // Button 0 down and the stick right, then SYN_DROPPED: the ioctl answers say all is at rest.
        string events = Start + "E: 0.100000 0001 0130 1\nE: 0.100000 0003 0000 32767\nE: 0.100000 0000 0000 0\nE: 0.400000 0000 0003 0\n";
        using (new Testbed().AddPad(events: events))
        using (var host = new Host()) {
            BridgedController pad = host.Connected[0];
            // The recorded press and full-right stick must show first; after the SYN_DROPPED at
            // 0.4 s the state is read again from the ioctl answers, so both return to rest.
            Assert.True(host.RunUntil(() => host.Read(pad).buttonValues[0] && host.Read(pad).axisValues[0] == 1f));
            Assert.True(host.RunUntil(() => !host.Read(pad).buttonValues[0] && host.Read(pad).axisValues[0] == 0f));
        }
    }

    [Fact]
    public void DiscoveryKeepsJoysticksWalksUsbAndBluetoothParentsAndLeavesOutTheRest() {
        // Kept: the pad, the Bluetooth-parented joystick and a device with a js0 attribute but no
        // joystick property. Left out: a keyboard, one whose joystick property is 0, and one with
        // no ioctl answers.
        using (new Testbed().AddPad()
            .Add(Device(9, "/devices/platform/bt/hci0/hci0:1", "E: ID_INPUT_JOYSTICK=1\nA: name=Wireless Pad",
                "P: /devices/platform/bt/hci0/hci0:1\nE: SUBSYSTEM=bluetooth\nE: DEVTYPE=link\nA: address=00:11:22:33:44:55"), 9, PadIoctl(9))
            .Add(Device(10, "/devices/platform/js", "A: name=Js Pad\nA: js0/dev=13:0"), 10, PadIoctl(10))
            .Add(Device(11, "/devices/platform/kbd", "E: ID_INPUT_KEYBOARD=1\nA: name=Keyboard"), 11, PadIoctl(11))
            .Add(Device(12, "/devices/platform/off", "E: ID_INPUT_JOYSTICK=0\nA: name=Not A Joystick"), 12, PadIoctl(12))
            .Add(Device(13, "/devices/platform/mute", "E: ID_INPUT_JOYSTICK=1\nA: name=No Elements"), 13))
        using (var host = new Host()) {
            // Only the device under a bluetooth link parent is flagged as Bluetooth.
            Assert.Equal(new[] { ("Js Pad", false), ("Stand-in Pad", false), ("Wireless Pad", true) },
                host.Connected.Select(c => (c.productName, c.hw_isBluetoothDevice)).OrderBy(c => c.productName));
        }
    }

    [Fact]
    public void IdsStayWithTheirJoysticksAndFreedOnesAreReused() {
        using (var testbed = new Testbed().AddPad())
        using (var host = new Host()) {
            int first = host.Connected[0].sourceJoystick.rewiredId;
            testbed.Add(Device(9, "/devices/platform/other", "E: ID_INPUT_JOYSTICK=1\nA: name=Second Pad\nA: id/vendor=1234\nA: id/product=9999"), 9, PadIoctl(9));
            testbed.Uevent("/sys/devices/platform/other/input/input9/event9", "add");
            Assert.True(host.RunUntil(() => host.Connected.Count == 2));
            Assert.Empty(host.Disconnected);
            // The last two info updates pair the pad's unchanged Rewired id with input-manager id
            // 0, and the new pad's id with 1.
            Assert.Equal(new[] { (first, 0), (host.Connected[1].sourceJoystick.rewiredId, 1) },
                host.Info.TakeLast(2).Select(j => (j.rewiredId, j.inputManagerId)));
            testbed.Remove(Testbed.PadPath());
            Assert.True(host.RunUntil(() => host.Disconnected.Count == 1));
            testbed.Add(Device(10, "/devices/platform/third", "E: ID_INPUT_JOYSTICK=1\nA: name=Third Pad"), 10, PadIoctl(10));
            testbed.Uevent("/sys/devices/platform/third/input/input10/event10", "add");
            Assert.True(host.RunUntil(() => host.Connected.Count == 3));
            var third = host.Connected[2].sourceJoystick;
            // Input-manager id 0, freed when the first pad was removed, is given out again, while
            // the Rewired id is new.
            Assert.Equal(0, third.inputManagerId);
            Assert.DoesNotContain(third.rewiredId, new[] { first, host.Connected[1].sourceJoystick.rewiredId });
        }
    }

    // An event node and its input device (holding the given properties and attributes), with a parent block if any.
    private static string Device(int n, string parent, string input, string parentBlock = null) {
        // For n=10 under /devices/platform/js this gives /devices/platform/js/input/input10 and
        // its event10 node on /dev/input/event10; blank lines separate umockdev device blocks.
        string path = parent + "/input/input" + n;
        return $"P: {path}/event{n}\nN: input/event{n}\nE: DEVNAME=/dev/input/event{n}\nE: SUBSYSTEM=input\n\n" +
            $"P: {path}\nE: SUBSYSTEM=input\n{input}\n" + (parentBlock == null ? "" : "\n" + parentBlock + "\n");
    }

    private static string PadIoctl(int n) {
        // Reuses the pad's ioctl answers with their event7 node renamed to eventN.
        return Testbed.Stub("pad.ioctl").Replace("event7", "event" + n);
    }
}
