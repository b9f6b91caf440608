/*
 * Tests the AwsomeGolf program end to end. Each test binds a Listener on port 9211 in place of the
 * simulator, loads the AwsomeGolf scene and waits for the console to report the connection; most
 * tests then connect the simulated device. Commands go out as raw JSON through the listener, and
 * answers are awaited with Next, which consumes every unrelated message before the match. Club
 * writes are read back from the player log, and shots are fed in through Swing.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Velsalio.Services;
using Xunit;

public class AwsomeGolfTests : ProgramTest
{
    private Listener m_Awsome;

    private static DRANOFENConnector Device => Script<DRANOFENConnector>();

    private void StartWithAwsomeGolf()
    {
        // The listener has to be bound before the scene loads, because the test expects the
        // program to connect by itself at start.
        m_Awsome = new Listener(9211);
        Start("AwsomeGolf");
        Until(() => Text("consolText").Contains("Connected AwsomeGolf"));
    }

    public override void Dispose() => m_Awsome?.Dispose();

    private static string PlayerData(string handed, string club) => $"{{\"Command\":\"PlayerData\",\"Handedness\":\"{handed}\",\"ClubType\":\"{club}\"}}";

    // Job 16
    [Fact]
    public void ConnectsToAwsomeGolfAtStart()
    {
        StartWithAwsomeGolf();
        Assert.Equal(Color.green, ColorOf("awsomeCircle"));
        Assert.False(Get<UnityEngine.UI.Button>("awsomeConnectButton").enabled);
    }

    // Job 17
    [Fact]
    public void DeviceConnectAndDisconnectSendDeviceStatus()
    {
        StartWithAwsomeGolf();
        ConnectDevice();
        // Connecting the device must send Connection as the string "True", and clicking the same
        // button afterwards must send "False".
        Assert.Equal("True", (string)JObject.Parse(m_Awsome.Next("DeviceStatus"))["Connection"]);
        Input("click", "bleConnectButton");
        Assert.Equal("False", (string)JObject.Parse(m_Awsome.Next("DeviceStatus"))["Connection"]);
        Assert.Equal(Color.red, ColorOf("bleCircle"));
    }

    // Job 18, and the club rules: once per change, "Left" is hand 1, an unknown club only starts detection.
    [Fact]
    public void PlayerDataSendsTheClubStartsDetectionAndAcks()
    {
        StartWithAwsomeGolf();
        ConnectDevice();
        m_Awsome.Send(PlayerData("Right", "Driver"));
        // Waiting for the acknowledgement makes sure the command was handled before detection and
        // club writes are checked.
        m_Awsome.Next("\"Received\":\"PlayerData\"");
        Assert.True(Device.IsDetecting);
        Assert.Equal(new[] { "02-04-00" }, ClubCommands());
        Assert.Contains("> {\"Received\":\"PlayerData\",\"Status\":\"Ok\",\"Command\":\"Ack\"}", Text("consolText"));

        // A repeated right-handed driver writes nothing, and a left-handed 7 Iron adds 07-06-01,
        // ending in hand 1. Detect(0) comes before the unknown club, so the check below shows that
        // club's own effect: detection, but no write.
        m_Awsome.Send(PlayerData("Right", "Driver"));
        m_Awsome.Next("\"Received\":\"PlayerData\"");
        m_Awsome.Send(PlayerData("Left", "7 Iron"));
        m_Awsome.Next("\"Received\":\"PlayerData\"");
        Device.Detect(0);
        m_Awsome.Send(PlayerData("Left", "Banana"));
        m_Awsome.Next("\"Received\":\"PlayerData\"");
        Assert.True(Device.IsDetecting);
        Assert.Equal(new[] { "02-04-00", "07-06-01" }, ClubCommands());
    }

    // Job 19
    [Fact]
    public void ArmAndDisarmStartAndStopDetection()
    {
        StartWithAwsomeGolf();
        ConnectDevice();
        m_Awsome.Send("{\"Command\":\"Arm\"}");
        m_Awsome.Next("\"Received\":\"Arm\"");
        Assert.True(Device.IsDetecting);
        m_Awsome.Send("{\"Command\":\"Disarm\"}");
        m_Awsome.Next("\"Received\":\"Disarm\"");
        Assert.False(Device.IsDetecting);
    }

    // Job 20: Ready and NotReady only when the device's ready state changes.
    [Fact]
    public void ReadyStateIsSentWhenItChanges()
    {
        StartWithAwsomeGolf();
        ConnectDevice();
        // Next consumes the NotReady and Ready messages, so the 3.5 s run must leave no unread
        // message containing Ready, which also covers NotReady.
        for (var arming = 0; arming < 2; arming++)
        {
            m_Awsome.Send("{\"Command\":\"Arm\"}");
            m_Awsome.Next("\"Command\":\"NotReady\"");
            m_Awsome.Next("\"Command\":\"Ready\"");
            Run(3.5);
            Assert.DoesNotContain(m_Awsome.Messages, m => m.Contains("Ready"));
            m_Awsome.Send("{\"Command\":\"Disarm\"}");
            Run(0.3);
        }
    }

    // Job 21, and the Ack rule: a status other than "Ok" sends the message again.
    [Fact]
    public void ShotsGoOutAsOneSendShotAndAreResentOnAFailedAck()
    {
        StartWithAwsomeGolf();
        ConnectDevice();
        foreach (var speed in new[] { 60, 45 })
        {
            m_Awsome.Send("{\"Command\":\"Arm\"}");
            m_Awsome.Next("\"Command\":\"Ready\"");
            // Following the assertions below, the first value is ball speed in m/s, the fifth is
            // spin axis, and the eighth, tenth and eleventh are club path, attack angle and loft.
            // For example, 60 m/s × 2.23694 = 134.2164 mph, checked to 3 decimals.
            Swing($"{speed} 12.5 -1.5 2800 4.25 2790 -207 2.1 -1.3 -3.4 14.2");
            var shot = JObject.Parse(m_Awsome.Next("SendShot"));
            Assert.Equal(speed * 2.23694f, (float)shot["BallData"]["BallSpeed"], 3);
            Assert.Equal(4.25f, (float)shot["BallData"]["SpinAxis"]);
            Assert.Equal(new[] { 0f, -3.4f, 2.1f, 14.2f }, new[] { "ClubSpeed", "AttackAngle", "ClubPath", "DynamicLoft" }.Select(k => (float)shot["ClubData"][k]));

            // An Error Ack for SendShot must bring back the identical message; comparing the JSON
            // text checks every field, not just the speed.
            m_Awsome.Send("{\"Command\":\"Ack\",\"Received\":\"SendShot\",\"Status\":\"Error\"}");
            Assert.Equal(shot.ToString(), JObject.Parse(m_Awsome.Next("SendShot")).ToString());
        }

        // A Busy Ack for Ready resends Ready, while an Ok Ack for SendShot must trigger nothing,
        // so no unread message may remain.
        m_Awsome.Send("{\"Command\":\"Ack\",\"Received\":\"Ready\",\"Status\":\"Busy\"}");
        m_Awsome.Next("\"Command\":\"Ready\"");
        m_Awsome.Send("{\"Command\":\"Ack\",\"Received\":\"SendShot\",\"Status\":\"Ok\"}");
        Run(0.5);
        Assert.Empty(m_Awsome.Messages);
    }

    [Fact]
    public void ShotIsConvertedToMphBeforeItIsClamped()
    {
        StartWithAwsomeGolf();
        ConnectDevice();
        m_Awsome.Send("{\"Command\":\"Arm\"}");
        m_Awsome.Next("\"Command\":\"Ready\"");
        Swing("120 80 -50 15000 95 -3000 7000 -45 -5 50 95");
        var shot = JObject.Parse(m_Awsome.Next("SendShot"));
        // At 120 m/s the speed would be 268.43 mph, yet 223.694 is expected. The other values come
        // back limited as well, for example launch angle 80 to 70 and spin 15000 to 12000.
        Assert.Equal(new[] { 223.694f, 70, -40, 12000, 90, -2000, 6000 }, Numbers(shot["BallData"]));
        Assert.Equal(new[] { 0f, 40, -40, 90 }, Numbers(shot["ClubData"]));
    }

    // Job 22, and its rule: empty when no device is connected.
    [Fact]
    public void GetDeviceInfoAnswersTheDeviceSerial()
    {
        StartWithAwsomeGolf();
        m_Awsome.Send("{\"Command\":\"GetDeviceInfo\"}");
        var info = JObject.Parse(m_Awsome.Next("DeviceInfo"));
        // With no device connected, Model and Serial are both empty strings.
        Assert.Equal(new[] { "", "" }, new[] { (string)info["Model"], (string)info["Serial"] });

        ConnectDevice();
        m_Awsome.Send("{\"Command\":\"GetDeviceInfo\"}");
        info = JObject.Parse(m_Awsome.Next("DeviceInfo"));
        Assert.Equal(new[] { "DorvoRix", "DRX-SIM-000123" }, new[] { (string)info["Model"], (string)info["Serial"] });
    }

    // Job 23
    [Fact]
    public void DisconnectFromAwsomeGolfDisconnectsTheDevice()
    {
        StartWithAwsomeGolf();
        ConnectDevice();
        m_Awsome.Send("{\"Command\":\"ShotComplete\"}");
        // Waiting for the log line means Disconnect is sent only after ShotComplete has been
        // handled.
        Until(() => Log().Contains("OnShotCompleteMessage"));
        m_Awsome.Send("{\"Command\":\"Disconnect\"}");
        Until(() => !Device.IsConnected);
        Until(() => Text("consolText").Contains("Disconnected bluetooth"));
    }
}
