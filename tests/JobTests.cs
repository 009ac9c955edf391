using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Rewired;
using Rewired.Platforms;
using Rewired.Utils.Platforms.Linux;
using Xunit;

/// <summary>
/// One test a job, each starting where the host starts.
/// </summary>
public class JobTests {
    // The left stick right, the hat up and right, then button 0 (BTN_SOUTH) down, after the hat's first second.
    // umockdev writes the events one at a time, so the button, read last, shows that the others have landed.
    private const string Input = "E: 0.000000 0000 0000 0\nE: 2.000000 0003 0000 32767\nE: 2.000000 0003 0010 1\nE: 2.000000 0003 0011 -1\nE: 2.000000 0001 0130 1\nE: 2.000000 0000 0000 0\n";

    [Fact]
    public void StartsOnLinuxFromTheInitializer() {
        object initializer = Main.GetPlatformInitializer();
        Assert.Same(initializer, Main.GetPlatformInitializer());
        var manager = (PlatformInputManager)((PlatformInitializer)initializer).Initialize(ReInput.UserData.ConfigVars);
        Assert.Equal(InputSource.Linux, manager.inputSourceType);
        Assert.NotNull(((PlatformInitializer)initializer).CreateTool(null));
        manager.OnDestroy();
    }

    [Fact]
    public void FindsThePad() {
        using (new Testbed().AddPad())
        using (var host = new Host()) {
            BridgedController pad = Assert.Single(host.Connected);
            Assert.Equal("Stand-in Pad", pad.productName);
            Assert.Equal("Stand-in USB Pad", pad.hw_systemDeviceName);
            Assert.Equal(new PidVid(0x1234, 0x5678), pad.hw_pidVid);
            Assert.Equal(new[] { 6, 12, 1, 2 }, new[] { pad.hardwareAxisCount, pad.hardwareButtonCount, pad.hardwareHatCount, pad.hw_localVibrationMotorCount });
        }
    }

    [Fact]
    public void ButtonAxisAndHatReachTheControllerValues() {
        using (new Testbed().AddPad(events: Input))
        using (var host = new Host()) {
            BridgedController pad = host.Connected[0];
            Assert.False(host.Read(pad).buttonValues[0]);
            Assert.True(host.RunUntil(() => host.Read(pad).buttonValues[0]));
            ControllerDataUpdater data = host.Read(pad);
            Assert.Equal(1f, data.axisValues[0]);
            // The unknown controller's hat is forced to 4 ways: up and right read, the diagonal doesn't.
            Assert.Equal(new[] { true, false, true }, data.buttonValues.Skip(128).Take(3));
        }
    }

    [Fact]
    public void HotplugRestoresIdsOnReconnection() {
        using (var testbed = new Testbed().AddPad())
        using (var host = new Host()) {
            BridgedController first = host.Connected[0];
            string node = new FileInfo("/dev/input/event7").LinkTarget;
            testbed.Remove(Testbed.PadPath());
            Assert.True(host.RunUntil(() => host.Disconnected.Count == 1));
            Assert.Equal(first.sourceJoystick.rewiredId, host.Disconnected[0]);
            // The removed pad's node is closed.
            Assert.DoesNotContain(node, Directory.GetFiles("/proc/self/fd").Select(fd => new FileInfo(fd).LinkTarget));
            // umockdev keeps the old node, so the pad comes back on the next one, as it may on a real machine.
            testbed.AddPad(8, withParents: false);
            testbed.Uevent(Testbed.PadPath(8), "add");
            Assert.True(host.RunUntil(() => host.Connected.Count == 2));
            Assert.Equal(first.sourceJoystick.rewiredId, host.Connected[1].sourceJoystick.rewiredId);
            Assert.Equal(first.sourceJoystick.inputManagerId, host.Connected[1].sourceJoystick.inputManagerId);
        }
    }

    [Fact]
    public void VibrationReachesTheNodeAsAPlayEvent() {
        // The script answers the play event (EV_FF, the effect's id, 1) with a button press; umockdev
        // has no answer for the upload, so the id stays -1.
        byte[] play = new byte[24], press = new byte[24];
        BitConverter.GetBytes((ushort)21).CopyTo(play, 16);
        BitConverter.GetBytes((ushort)0xffff).CopyTo(play, 18);
        BitConverter.GetBytes(1).CopyTo(play, 20);
        BitConverter.GetBytes((ushort)1).CopyTo(press, 16);
        BitConverter.GetBytes((ushort)0x130).CopyTo(press, 18);
        BitConverter.GetBytes(1).CopyTo(press, 20);
        using (var testbed = new Testbed().AddPad()) {
            testbed.Script(7, Encoding.Latin1.GetBytes("w 0 " + Escape(play) + "\nr 0 " + Escape(press) + "\n"));
            using (var host = new Host()) {
                BridgedController pad = host.Connected[0];
                Assert.False(host.RunUntil(() => host.Read(pad).buttonValues[0], 0.3));
                pad.sourceJoystick.SetVibration(1f, 0);
                Assert.True(host.RunUntil(() => host.Read(pad).buttonValues[0]));
            }
        }
    }

    [Fact]
    public void ExampleHostShutsDownAndExits() {
        string stubs = Path.Combine(AppContext.BaseDirectory, "stubs");
        var start = new ProcessStartInfo("umockdev-run") { RedirectStandardOutput = true };
        foreach (string arg in new[] { "-d", stubs + "/pad.umockdev", "-i", "/dev/input/event7=" + stubs + "/pad.ioctl", "--",
            "dotnet", Path.Combine(AppContext.BaseDirectory, "Example.dll"), "1" }) start.ArgumentList.Add(arg);
        start.Environment.Remove("LD_PRELOAD");
        start.Environment.Remove("UMOCKDEV_DIR");
        using (Process example = Process.Start(start)) {
            // A thread left running would keep the process alive after OnDestroy.
            bool ended = example.WaitForExit(30000);
            if (!ended) example.Kill(true);
            Assert.True(ended, "the example did not end");
            string output = example.StandardOutput.ReadToEnd();
            Assert.Contains("Connected: Stand-in Pad", output);
            Assert.EndsWith("Shut down.\n", output);
            Assert.Equal(0, example.ExitCode);
        }
    }

    // umockdev's script escape: a byte up to 32, and '^', as '^' and a letter.
    internal static string Escape(byte[] data) {
        var text = new StringBuilder();
        foreach (byte b in data) {
            if (b == '^') text.Append("^`");
            else if (b <= 32) text.Append('^').Append((char)(b + 64));
            else text.Append((char)b);
        }
        return text.ToString();
    }
}
