/*
 * Tests Switcher end to end with xUnit, in the roles of the SIMPL program and, on the serial path,
 * the device. The constructor wires each delegate to record its calls in _feedback. It wires
 * SerialTxDelegate to log each command in _sent and to answer at once through SetSerialRx. Most
 * tests connect over serial and let the first poll finish, then clear both logs. They then run one
 * action and compare the exact commands and feedback. The TCP tests use a loopback TcpListener as
 * the device, and console output is read by swapping Console.Out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Janus.Crestron.AudioControl.CMSeries;
using Xunit;

// The debug levels and the console are shared by the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the SIMPL program: it records every delegate call as "Name a b". Over the serial
// path it also plays the device, answering each command that SerialTxDelegate gives it.
public class SwitcherTests
{
    /// <summary>
    /// A full status reply: three global lines, a blank line, the header and six rows. From Zone
    /// 1's row, the poll test expects bass -3 as 7 and treble 2 as 12, both offset by 10. It also
    /// expects EQ3 as 4, and EQ0 in Zone 2's row as 1.
    /// </summary>
    private const string SYSTEM_STAT =
        "GLOBAL TEMP: 95 F & Normal\r\nGLOBAL VOLTAGE: 120 & Normal\r\nGLOBAL PROTECTION: Normal\r\n\r\n" +
        "Name,#,Power state,Input,Volume,Bass,Treble,EQ,Group,Temp Sens,Sig Sense\r\n" +
        "Zone 1,1,on,NX5,35,-3,2,EQ3,2,Normal,0\r\nZone 2,2,off,NX1,0,0,0,EQ0,1,Normal,0\r\n" +
        "Zone 3,3,on,NX1,0,0,0,EQ0,1,Normal,0\r\nZone 4,4,on,NX1,0,0,0,EQ0,1,Normal,0\r\n" +
        "Digital Out A,5,on,NX1,0,0,0,EQ0,0,Normal,0\r\nDigital Out B,6,on,NX1,0,0,0,EQ0,0,Normal,0";

    private readonly Switcher _switcher = new Switcher();
    /// <summary>
    /// These are filled from threads other than the test's, hence concurrent collections.
    /// </summary>
    private readonly ConcurrentQueue<string> _feedback = new ConcurrentQueue<string>();
    private readonly ConcurrentQueue<string> _sent = new ConcurrentQueue<string>();
    // The device's replies by command; "OK" for any other, no reply at all for a null.
    private readonly ConcurrentDictionary<string, string> _replies = new ConcurrentDictionary<string, string>();

    public SwitcherTests()
    {
        // SerialTxDelegate is left for the device role below, and a property of any other type
        // stays unset.
        foreach (var property in typeof(Switcher).GetProperties().Where(p => p.Name != "SerialTxDelegate"))
        {
            string name = property.Name;
            if (property.PropertyType == typeof(Switcher.TwoIntegerDelegate))
                property.SetValue(_switcher, new Switcher.TwoIntegerDelegate((a, b) => _feedback.Enqueue(name + " " + a + " " + b)));
            else if (property.PropertyType == typeof(Switcher.IntegerDelegate))
                property.SetValue(_switcher, new Switcher.IntegerDelegate(a => _feedback.Enqueue(name + " " + a)));
            else if (property.PropertyType == typeof(Switcher.StringDelegate))
                property.SetValue(_switcher, new Switcher.StringDelegate(s => _feedback.Enqueue(name + " " + s)));
        }
        _switcher.SerialTxDelegate = s =>
        {
            string command = s.ToString();
            _sent.Enqueue(command);
            // The carriage return that the sender appends is stripped before the lookup, so keys
            // are bare commands such as "Z1mute?".
            string reply = _replies.GetValueOrDefault(command.TrimEnd('\r'), "OK");
            // A null reply sends nothing back, so the sender waits out its 1000 ms start window
            // with nothing.
            if (reply != null)
                _switcher.SetSerialRx(reply + "\r\n");
        };
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Ten seconds leaves room for several unanswered messages at 1000 ms each. The assertion
        // fails the test inside the loop rather than letting it hang.
        DateTime until = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Strips the carriage return that each sent message carries, so the expected lists hold bare
    /// commands.
    /// </summary>
    private string[] Commands() => _sent.Select(c => c.TrimEnd('\r')).ToArray();

    // The last message of a poll is the mute query of zone 6.
    private void WaitForPollEnd() => WaitFor(() => _feedback.Any(f => f.StartsWith("MuteDelegate 6 ")));

    // Connects over the serial path and lets the first poll finish, then forgets what it did.
    private void ConnectSerial()
    {
        _switcher.CreateSerialConnection();
        WaitForPollEnd();
        _feedback.Clear();
        _sent.Clear();
    }

    // Connects over the serial path, runs the action, and checks every command sent and every feedback given.
    private void AssertCommandsAndFeedback(Action action, string[] commands, string[] feedback)
    {
        ConnectSerial();
        action();
        // Waits only for the count; the exact comparison that follows also catches any extra
        // command. Feedback is not waited for, so it must be recorded, in order, by the time the
        // last command is logged.
        WaitFor(() => Commands().Length >= commands.Length);
        Assert.Equal(commands, Commands());
        Assert.Equal(feedback, _feedback);
    }

    private static string CaptureConsole(Action action)
    {
        TextWriter original = Console.Out;
        StringWriter captured = new StringWriter();
        Console.SetOut(captured);
        // The finally restores the writer even when the action throws, so a failure does not
        // silence the tests that follow.
        try { action(); }
        finally { Console.SetOut(original); }
        return captured.ToString();
    }

    private static string ReadCommand(TcpClient device)
    {
        byte[] buffer = new byte[256];
        // Returns whatever one read gives, and the assertions expect a whole command such as
        // "SYSTEMstat?\r" in it.
        int count = device.GetStream().Read(buffer, 0, buffer.Length);
        return Encoding.ASCII.GetString(buffer, 0, count);
    }

    [Fact]
    public void TcpConnectPollsAndReportsTheDeviceClosing()
    {
        // The first part, 300, is above 255, so the address is refused with a console message, no
        // link is made and Connected stays null.
        string log = CaptureConsole(() => _switcher.CreateTCPConnection("300.1.2.3", 5000));
        Assert.Contains("Bad address", log);
        Assert.Null(_switcher.Connected);

        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _switcher.CreateTCPConnection("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port);
        using (TcpClient device = listener.AcceptTcpClient())
        {
            Assert.Equal("SYSTEMstat?\r", ReadCommand(device));
            // No reply has been written yet, so only the connection feedback has arrived.
            Assert.Equal(new[] { "ConnectionStatusTextDelegate CONNECTED", "ConnectionStatusValueDelegate 1" }, _feedback);
        }
        // Leaving the using block closed the device's side. The client's read then returns 0 and
        // the link reports down, which the test sees as value 0 and text DISCONNECTED.
        listener.Stop();
        WaitFor(() => _feedback.Contains("ConnectionStatusValueDelegate 0"));
        Assert.Contains("ConnectionStatusTextDelegate DISCONNECTED", _feedback);
    }

    [Fact]
    public void SerialConnectSendsThroughSerialTxAndTakesRepliesFromSerialRx()
    {
        _switcher.PowerOn(1);   // not connected yet: dropped
        _replies["Z1mute?"] = "0";
        _switcher.CreateSerialConnection();
        WaitForPollEnd();

        Assert.Equal("SYSTEMstat?\r", _sent.First());
        // The poll order: system status, inputs and shorts, then loudness, mute and lipsync
        // queries from zone 1 onward.
        Assert.Equal(new[] { "SYSTEMstat?", "INPUT?", "SHORT?", "Z1loudness?", "Z1mute?", "Z1lipsync?", "Z2loudness?" }, Commands().Take(7));
        Assert.DoesNotContain("Z1on", Commands());
        Assert.Contains("ConnectionStatusTextDelegate CONNECTED", _feedback);
        Assert.Contains("ConnectionStatusValueDelegate 1", _feedback);
        Assert.Contains("MuteDelegate 1 0", _feedback);
    }

    [Fact]
    public void StatusPollReportsEveryReply()
    {
        _replies["SYSTEMstat?"] = SYSTEM_STAT;
        _replies["SHORT?"] = "0 1 0 2";
        _replies["Z1loudness?"] = "Off";
        _replies["Z2mute?"] = "0";
        _replies["Z3lipsync?"] = "lipsync12";
        ConnectSerial();

        _switcher.MessageSendHeartbeat();
        WaitForPollEnd();

        // Traced from SYSTEM_STAT, Zone 1's row "on,NX5,35,-3,2,EQ3,2" gives power 1, volume 35,
        // bass 7, treble 12, EQ 4 and group 2. "0 1 0 2" gives one ShortDelegate per position.
        // Zone 2's loudness and zone 3's mute get the default "OK", and the test expects 1 for
        // both.
        foreach (string expected in new[] {
            "TemperatureDelegate 95", "TemperatureStatusDelegate Normal", "VoltageDelegate 120",
            "VoltageStatusDelegate Normal", "ProtectionDelegate 1", "PowerDelegate 1 1", "PowerDelegate 2 0",
            "VolumeDelegate 1 35", "BassDelegate 1 7", "TrebleDelegate 1 12", "CurrentZoneEQDelegate 1 4",
            "CurrentZoneEQDelegate 2 1", "GroupDelegate 1 2", "ShortDelegate 1 0", "ShortDelegate 2 1",
            "ShortDelegate 3 0", "ShortDelegate 4 2", "LoudnessDelegate 1 0", "LoudnessDelegate 2 1",
            "MuteDelegate 2 0", "MuteDelegate 3 1", "LipsyncDelegate 3 12" })
            Assert.Contains(expected, _feedback);
        // Group feedback is for the analog zones only, and what the device reports is not sent back.
        Assert.DoesNotContain(_feedback, f => f.StartsWith("GroupDelegate 5"));
        Assert.All(Commands(), c => Assert.EndsWith("?", c));

        // Rows ending with a comma, a negative volume and the digital outputs' group -1.
        _feedback.Clear();
        // Here the # column holds letters or digits that differ from the row's place, and there is
        // no voltage or protection line. The test still expects Digital Out B as zone 6, so rows
        // count by position. Zone 4's volume -90 is expected as 0.
        _replies["SYSTEMstat?"] = "GLOBAL TEMP: 95 F & Normal\r\n\r\n" +
            "Name,#,Power state,Input,Volume,Bass,Treble,EQ,Group,Temp Sens,Sig Sense,\r\n" +
            "Zone 1,A,on,NX5,-45,0,0,EQ3,1,Normal,0,\r\nZone 2,B,on,NX6,-45,0,0,EQ3,1,Normal,0,\r\n" +
            "Zone 3,C,on,NX7,-45,0,0,EQ3,1,Normal,0,\r\nZone 4,D,off,NX7,-90,0,0,EQ3,1,Normal,0,\r\n" +
            "Digital Out A,1,on,MX1,0,0,0,EQ3,-1,Normal,,\r\nDigital Out B,2,on,MX1,0,0,0,EQ3,-1,Normal,,";
        _switcher.MessageSendHeartbeat();
        WaitForPollEnd();
        foreach (string expected in new[] { "PowerDelegate 4 0", "VolumeDelegate 4 0", "GroupDelegate 4 1", "PowerDelegate 6 1", "CurrentZoneEQDelegate 6 4" })
            Assert.Contains(expected, _feedback);
    }

    [Fact]
    public void InputPollReportsEachRowsSource()
    {
        _replies["SYSTEMstat?"] = SYSTEM_STAT;
        _replies["INPUT?"] = "NX5 1-2 MX1 V2CM3 DXa A";
        ConnectSerial();

        _switcher.MessageSendHeartbeat();
        WaitForPollEnd();

        // NX5 and V2CM3 give 5 and 130, the same numbers that the source-select tests below send
        // as Z1sourceNX5 and Z1sourceV2CM3.
        Assert.Equal(new[] { "AudioSwitchDelegate 5 1", "AudioSwitchDelegate 21 2", "AudioSwitchDelegate 21 3",
            "DanteSwitchDelegate 130 4", "AudioSwitchDelegate 25 5", "AudioSwitchDelegate 25 6" },
            _feedback.Where(f => f.Contains("SwitchDelegate")));

        // A source no table knows is skipped; the rows after it are still reported.
        _feedback.Clear();
        _replies["INPUT?"] = "NX5 V2XX9 Z9 NX1";
        _switcher.MessageSendHeartbeat();
        WaitForPollEnd();
        // NX1 in fourth place is still reported for zone 4, so rows keep their places across the
        // skipped ones.
        Assert.Equal(new[] { "AudioSwitchDelegate 5 1", "AudioSwitchDelegate 1 4" }, _feedback.Where(f => f.Contains("SwitchDelegate")));
    }

    [Fact]
    public void QueueGoesOnAfterSilenceAndAFailingHandler()
    {
        _replies["SYSTEMstat?"] = null;     // never answered
        _replies["SHORT?"] = "not numbers";  // its handler throws
        _replies["Z1loudness?"] = "Off";
        _switcher.CreateSerialConnection();

        // The silent SYSTEMstat? costs the sender its 1000 ms start wait. The throwing SHORT?
        // handler is caught for that message alone, so Z1loudness? still goes out and its "Off" is
        // reported as 0.
        WaitFor(() => _feedback.Contains("LoudnessDelegate 1 0"));
        Assert.Equal(new[] { "SYSTEMstat?", "INPUT?", "SHORT?", "Z1loudness?" }, Commands().Take(4));
        Assert.DoesNotContain(_feedback, f => f.StartsWith("ShortDelegate"));
    }

    [Fact]
    public void DevicePowerOnAndOff() => AssertCommandsAndFeedback(() => { _switcher.DeviceOn(); _switcher.DeviceOff(); },
        new[] { "power1", "power0" }, new string[0]);

    [Fact]
    public void ZonePowerOnAndOff() => AssertCommandsAndFeedback(() => { _switcher.PowerOn(2); _switcher.PowerOff(7); },
        new[] { "Z2on", "GRP1off" }, new[] { "PowerDelegate 2 1", "PowerDelegate 7 0" });

    [Fact]
    public void MuteOnOffAndToggle() => AssertCommandsAndFeedback(() => { _switcher.MuteOn(5); _switcher.Mute(5); _switcher.Mute(5); _switcher.MuteOff(6); },
        new[] { "DXOamute", "DXOaunmute", "DXOamute", "DXObunmute" },
        new[] { "MuteDelegate 5 1", "MuteDelegate 5 0", "MuteDelegate 5 1", "MuteDelegate 6 0" });

    [Fact]
    public void VolumeSetStepsAndClamps() => AssertCommandsAndFeedback(() => { _switcher.SetVolume(1, 40); _switcher.PressVolumeUp(1); _switcher.SetVolume(1, 150); _switcher.PressVolumeDown(1); },
        new[] { "Z1setvol40", "Z1setvol41", "Z1setvol100", "Z1setvol99" },
        new[] { "VolumeDelegate 1 40", "VolumeDelegate 1 41", "VolumeDelegate 1 100", "VolumeDelegate 1 99" });

    [Fact]
    public void BassSetAndStepInDecibels() => AssertCommandsAndFeedback(() => { _switcher.SetBass(1, 7); _switcher.PressBassUp(1); _switcher.PressBassDown(1); },
        new[] { "Z1setbass-3", "Z1setbass-2", "Z1setbass-3" },
        new[] { "BassDelegate 1 7", "BassDelegate 1 8", "BassDelegate 1 7" });

    [Fact]
    public void TrebleStepsStopAtTheEnds() => AssertCommandsAndFeedback(() => { _switcher.PressTrebleDown(2); _switcher.SetTreble(2, 20); _switcher.PressTrebleUp(2); },
        new[] { "Z2settreble-10", "Z2settreble10", "Z2settreble10" },
        new[] { "TrebleDelegate 2 0", "TrebleDelegate 2 20", "TrebleDelegate 2 20" });

    [Fact]
    public void LipsyncSetAndStep() => AssertCommandsAndFeedback(() => { _switcher.SetLipsync(3, 5); _switcher.PressLipsyncUp(3); _switcher.PressLipsyncDown(3); },
        new[] { "Z3setlipsync5", "Z3setlipsync6", "Z3setlipsync5" },
        new[] { "LipsyncDelegate 3 5", "LipsyncDelegate 3 6", "LipsyncDelegate 3 5" });

    [Fact]
    public void LoudnessOnAndOff() => AssertCommandsAndFeedback(() => { _switcher.LoudnessOn(4); _switcher.LoudnessOff(4); },
        new[] { "Z4loudness1", "Z4loudness0" }, new[] { "LoudnessDelegate 4 1", "LoudnessDelegate 4 0" });

    [Fact]
    public void EqOutOfRangeSendsNothing() => AssertCommandsAndFeedback(() => { _switcher.SetEQ(3, 9); _switcher.SetEQ(3, 0); _switcher.SetEQ(3, 4); },
        new[] { "Z3eq4" }, new[] { "CurrentZoneEQDelegate 3 4" });

    [Fact]
    public void SourceSelect() => AssertCommandsAndFeedback(() => _switcher.SetAudioInput(5, 1),
        new[] { "Z1sourceNX5" }, new[] { "AudioSwitchDelegate 5 1" });

    [Fact]
    public void DanteSourceSelect() => AssertCommandsAndFeedback(() => _switcher.SetDanteAudioInput(130, 1),
        new[] { "Z1sourceV2CM3" }, new[] { "DanteSwitchDelegate 130 1" });

    [Fact]
    public void DebugConsoleTurnsLevelsOnAndOff()
    {
        try
        {
            // After "debug on", debug-level text such as "SwitcherPowerOn()" prints, but the
            // verbose line "protection off" from parsing an empty reply does not.
            string on = CaptureConsole(() => { _switcher.ConsoleCommand("debug on"); _switcher.PowerOn(1); _switcher.ParseSystemInfo(""); });
            Assert.Contains("SwitcherPowerOn()", on);
            Assert.DoesNotContain("protection off", on);

            // The test expects the upper-case command word to be accepted too.
            string verbose = CaptureConsole(() => { _switcher.ConsoleCommand("DEBUG verbose"); _switcher.ParseSystemInfo(""); });
            Assert.Contains("protection off", verbose);

            string off = CaptureConsole(() => { _switcher.ConsoleCommand("debug off"); _switcher.PowerOn(1); _switcher.ParseSystemInfo(""); });
            Assert.DoesNotContain("SwitcherPowerOn()", off);
            Assert.DoesNotContain("protection off", off);
            Assert.Contains("Not connected", off);   // warnings still print
        }
        finally
        {
            // The levels are static, so they are put back even when an assertion fails, which
            // keeps later tests' output unchanged.
            _switcher.ConsoleCommand("debug off");
        }
    }

    [Fact]
    public void DisposeClosesTheLink()
    {
        // Dispose is expected not to throw when no link was ever made.
        new Switcher().Dispose();   // never connected

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _switcher.CreateTCPConnection("127.0.0.1", (ushort)((IPEndPoint)listener.LocalEndpoint).Port);
        using TcpClient device = listener.AcceptTcpClient();
        // Stopping the listener leaves the accepted client open.
        listener.Stop();
        Assert.Equal("SYSTEMstat?\r", ReadCommand(device));

        _switcher.Dispose();
        // A second Dispose is expected not to throw either.
        _switcher.Dispose();
        device.ReceiveTimeout = 5000;
        // A read of 0 means the switcher closed its end. The timeout makes a still-open link fail
        // the test instead of blocking it.
        Assert.Equal(0, device.GetStream().Read(new byte[16], 0, 16));
    }
}
