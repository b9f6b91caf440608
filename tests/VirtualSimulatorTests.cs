/*
 * These tests run the VirtualSimulator scene against a Listener on port 9300 that plays the
 * server. They read what the simulator sent with Next and push server commands with Send. The
 * helpers type the address and port and click connect; StartConnected then waits for the state dot
 * to turn green. Every test builds on these steps, so their field names and order must match the
 * scene.
 */
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class VirtualSimulatorTests : ProgramTest
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own listener, and
    /// Dispose closes it.
    /// </summary>
    private Listener m_Server = new Listener(9300);

    public override void Dispose() => m_Server.Dispose();

    private static void StartConnecting(string port)
    {
        Start("VirtualSimulator");
        Run(0.1);
        Input("type", "_ipInputField", "127.0.0.1");
        Input("type", "_portInputField", port);
        Input("click", "_connectButton");
    }

    private static void StartConnected()
    {
        StartConnecting("9300");
        Until(() => ColorOf("_connectStateDotImage").Equals(Color.green));
    }

    private static void TypeShot(params string[] values)
    {
        // The order of the values passed to TypeShot follows this array.
        var fields = new[] { "_speedInput", "_launchAngleInput", "_launchDirectionInput", "_totalSpinInput", "_spinAxisInput", "_backSpinInput", "_sideSpinInput", "_clubPathInput", "_faceAngleInput", "_attackAngleInput", "_dynamicLoftInput" };
        for (var i = 0; i < fields.Length; i++)
        {
            Input("type", fields[i], values[i]);
        }
    }

    // Job 24
    [Fact]
    public void ConnectsToTheTypedAddressSendsHeartbeatsAndDisconnects()
    {
        // "93o0" contains a letter, so parsing the port fails before any connection is tried.
        StartConnecting("93o0");
        Assert.Contains("- Invalid value on ip or port input field", Text("_console"));

        StartConnected();
        Assert.Contains("- Trying to connect 127.0.0.1:9300", Text("_console"));
        Run(3);
        Input("click", "_disconnectButton");
        Run(0.5);
        m_Server.Dispose();
        m_Server = new Listener(9300);
        Input("click", "_connectButton");
        var watch = System.Diagnostics.Stopwatch.StartNew();
        // Collecting the eleventh heartbeat must take over nine seconds. It would arrive sooner if
        // the first connection's heartbeat still ran alongside the new one.
        m_Server.Next("HeartBeat", 11);
        Assert.True(watch.Elapsed.TotalSeconds > 9, "the first connection's heartbeat went on");

        Input("click", "_disconnectButton");
        Until(() => ColorOf("_connectStateDotImage").Equals(Color.red));
    }

    // Job 25, and its clamps: the virtual simulator does not convert the speed.
    [Fact]
    public void SendShotSendsTheTypedFieldsClamped()
    {
        StartConnected();
        // Only the last value, "x", is not a number, and one bad field blocks the whole shot.
        TypeShot("150", "80", "-2", "3000", "5", "2990", "-260", "1", "2", "-3", "x");
        Input("click", "_sendShotButton");
        Assert.Contains("- Invalid value on shot or club data input field", Text("_console"));

        TypeShot("300", "80", "-2", "3000", "5", "2990", "-260", "1", "2", "-3", "14");
        Input("click", "_sendShotButton");
        var shot = JObject.Parse(m_Server.Next("SendShot"));
        // The speed 300 is clamped to 223.694 and the launch angle 80 to 70. The other ball values
        // pass through unchanged.
        Assert.Equal(new[] { 223.694f, 70, -2, 3000, 5, 2990, -260 }, Numbers(shot["BallData"]));
        // ClubData comes back in a different order from the fields: typed 1, 2, -3, 14 arrive as
        // 2, -3, 1, 14.
        Assert.Equal(new[] { 2f, -3, 1, 14 }, Numbers(shot["ClubData"]));
        // The console echoes the sent JSON in compact form after "> ".
        Assert.Contains("> " + shot.ToString(Newtonsoft.Json.Formatting.None), Text("_console"));
    }

    // Job 26
    [Fact]
    public void ReadyAndDeviceButtonsSendTheirMessages()
    {
        StartConnected();
        // The Ready button is pressed twice before NotReady. The DeviceStatus messages carry
        // Connection as the strings True and False.
        foreach (var button in new[] { "_readyButton", "_readyButton", "_notReadyButton", "_deviceConnectedButton", "_deviceDisconnectedButton" })
        {
            Input("click", button);
        }

        Assert.Equal("Ready", (string)JObject.Parse(m_Server.Next("Ready"))["Command"]);
        Assert.Equal("NotReady", (string)JObject.Parse(m_Server.Next("Ready"))["Command"]);
        Assert.Equal("True", (string)JObject.Parse(m_Server.Next("DeviceStatus"))["Connection"]);
        Assert.Equal("False", (string)JObject.Parse(m_Server.Next("DeviceStatus"))["Connection"]);
    }

    // Job 27
    [Fact]
    public void AnswersTheServerAndShowsWhatCameAndWent()
    {
        StartConnected();
        // Arm, DisArm and PlayerData are each acknowledged with Received naming the command.
        // GetDeviceInfo gets a DeviceInfo reply instead.
        m_Server.Send("{\"Command\":\"Arm\"}");
        m_Server.Next("\"Received\":\"Arm\"");
        m_Server.Send("{\"Command\":\"DisArm\"}");
        m_Server.Next("\"Received\":\"DisArm\"");
        m_Server.Send("{\"Command\":\"PlayerData\",\"Handedness\":\"Left\",\"ClubType\":\"Driver\"}");
        m_Server.Next("\"Received\":\"PlayerData\"");
        m_Server.Send("{\"Command\":\"GetDeviceInfo\"}");
        Assert.Equal("DorvoRix", (string)JObject.Parse(m_Server.Next("DeviceInfo"))["Model"]);
        // Ack and ShotComplete are only shown in the console, so a few frames run after each to
        // let them be handled.
        m_Server.Send("{\"Command\":\"Ack\",\"Received\":\"SendShot\",\"Status\":\"Ok\"}");
        Run(0.2);
        m_Server.Send("{\"Command\":\"ShotComplete\"}");
        Run(0.2);
        m_Server.Send("{\"Command\":\"Disconnect\"}");
        Until(() => Text("_console").Contains("< disconect message from server"));

        var console = Text("_console");
        foreach (var line in new[] { "< Arm", "> {\"Received\":\"Arm\"", "< DisArm", "< Handedness : Left, Club : Driver", "< Get device info message from server", "< Get Ack message SendShot, Ok", "< Shot complete message from server" })
        {
            Assert.Contains(line, console);
        }

        // Clearing must leave nothing but whitespace in the console.
        Input("click", "_consoleClearButton");
        Assert.Equal("", Text("_console").Trim());
    }
}
