/*
 * Tests the GSPro program with a Listener on port 921 in place of GSPro; the simulated device is
 * found and connected through the scan and connect buttons. GSPro messages are JSON objects with a
 * Code: 201 carries the player, 202 readies, 203 ends the round and 200 answers a shot. Effects
 * are checked through device state, club writes and lines in the player log. The last tests drive
 * a bare DRANOFENConnector, calling its private notification handler by reflection and catching
 * decoded shots with a Recorder.
 */
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Velsalio.Services;
using Xunit;

public class GSProTests : ProgramTest
{
    private Listener m_GSPro;

    private void StartWithGSPro()
    {
        m_GSPro = new Listener(921);
        Start("GSPro");
        // Start loads Init first, so the test waits until GSPro is among the loaded scenes and its
        // connector reports connected.
        Until(() => Engine.LoadedScenes.Contains("GSPro") && Script<GSProConnector>().IsConnected);
    }

    public override void Dispose() => m_GSPro?.Dispose();

    private static DRANOFENConnector Device => Script<DRANOFENConnector>();

    private static string Player201(string handed, string club, int distance) =>
        $"{{\"Code\":201,\"Player\":{{\"Handed\":\"{handed}\",\"Club\":\"{club}\",\"DistanceToTarget\":{distance}}}}}";

    // Job 2
    [Fact]
    public void ScanAddsTheDeviceOnceAndStops()
    {
        Start("GSPro");
        Run(0.1);
        Input("click", "scanButton");
        Assert.Equal("Stop", Text("scanButtonText"));
        // The extra 1.5 s shows that the device is neither added nor logged a second time while
        // scanning goes on.
        Until(() => Get<TMPro.TMP_Dropdown>("dropdown").options.Count == 1);
        Run(1.5);
        Assert.Equal(new[] { "DorvoRix-SIM" }, Get<TMPro.TMP_Dropdown>("dropdown").options.Select(o => o.text));
        Assert.Equal("DorvoRix-SIM", Get<TMPro.TMP_Dropdown>("dropdown").captionText.text);
        Assert.Equal(1, Count(Text("consolText"), "Scanned DorvoRix-SIM ..."));

        Input("click", "scanButton");
        Assert.Equal("Scan", Text("scanButtonText"));
        Assert.False(Device.IsScanning);
    }

    [Fact]
    public void ScanFindingNothingFor10SecondsStops()
    {
        // The constructor resets DORVORIX_OFF to null, so setting it here affects only this test;
        // the scan then finds nothing.
        System.Environment.SetEnvironmentVariable("DORVORIX_OFF", "1");
        Start("GSPro");
        Run(0.1);
        Input("click", "scanButton");
        // Scanning is still on at 9 s, and the hint with the stop must follow within the next 2 s.
        Run(9);
        Assert.True(Device.IsScanning);
        Until(() => Text("consolText").Contains("Make sure Bluetooth is available and the launch monitor is powered on."), 2);
        Assert.Equal("Scan", Text("scanButtonText"));
        Assert.False(Device.IsScanning);
    }

    // Job 3
    [Fact]
    public void ConnectButtonConnectsAndDisconnectsTheDevice()
    {
        Start("GSPro");
        Run(0.1);
        // Clicking Connect before any device was found must not connect.
        Input("click", "bleConnectButton");
        Run(0.5);
        Assert.False(Device.IsConnected);

        ConnectDevice();
        Until(() => Text("bleConnectButtonText") == "Disconnect");
        Assert.Equal(Color.green, ColorOf("bleCircle"));
        Assert.Contains("Connected bluetooth", Text("consolText"));
        Until(() => Log().Contains("DRANOFENWrite:: 11-83"), 4);

        // After Detect(1), disconnecting must stop detection and produce a write matching
        // 11-81-..-01 within a second.
        Device.Detect(1);
        Input("click", "bleConnectButton");
        Until(() => Text("bleConnectButtonText") == "Connect");
        Assert.False(Device.IsDetecting);
        Assert.Equal(Color.red, ColorOf("bleCircle"));
        Assert.Contains("Disconnected bluetooth", Text("consolText"));
        Until(() => System.Text.RegularExpressions.Regex.IsMatch(Log(), "DRANOFENWrite:: 11-81-..-01"), 1);

        Device.StartScan();
        Device.Connect("DorvoRix-SIM");
        Assert.False(Device.IsScanning);

        var device = Device;
        Until(() => device.IsConnected);
        // The first 3.2 s lets pending writes reach the static queue, which is then emptied. After
        // another 3.2 s it must still be empty, so an inactive connector queues nothing more.
        device.gameObject.SetActive(false);
        Run(3.2);
        var queue = (System.Collections.Concurrent.ConcurrentQueue<byte[]>)GetField(typeof(DRANOFENConnector), "m_Queue");
        while (queue.TryDequeue(out _))
        {
        }

        Run(3.2);
        Assert.Empty(queue);
    }

    // Job 4, and the club table's rules.
    [Fact]
    public void PlayerMessageSendsTheClubOncePerChangeAndStartsDetection()
    {
        StartWithGSPro();
        ConnectDevice();
        m_GSPro.Send(Player201("RH", "DR", 250));
        // The club is written once at once, but detection must start only between 1 and 2.5 s
        // later.
        Until(() => ClubCommands().Length == 1);
        Assert.Equal("02-04-00", ClubCommands()[0]);
        Run(1);
        Assert.False(Device.IsDetecting);
        Until(() => Device.IsDetecting, 1.5);

        // Of these four messages, the test expects only the left-handed I7 to add a write.
        foreach (var message in new[] { Player201("RH", "DR", 250), Player201("RH", "XX", 250), Player201("LH", "PW", 0), Player201("LH", "I7", 150) })
        {
            m_GSPro.Send(message);
            Run(0.4);
        }

        Assert.Equal(new[] { "02-04-00", "07-06-01" }, ClubCommands());
    }

    // Job 5, and player messages ignored from 203 to the next 202.
    [Fact]
    public void ReadyStartsDetectionAndRoundEndStopsIt()
    {
        StartWithGSPro();
        ConnectDevice();
        m_GSPro.Send("{\"Code\":202}");
        Run(0.6);
        Assert.False(Device.IsDetecting);
        Until(() => Device.IsDetecting, 1);

        m_GSPro.Send("{\"Code\":203}");
        Until(() => !Device.IsDetecting);
        // A player message after 203 writes no club until the next 202.
        m_GSPro.Send(Player201("RH", "DR", 250));
        Run(0.5);
        Assert.Empty(ClubCommands());

        m_GSPro.Send("{\"Code\":202}");
        Run(0.3);
        m_GSPro.Send(Player201("RH", "DR", 250));
        Until(() => ClubCommands().Length == 1);
    }

    // Job 6
    [Fact]
    public void ReadyGoesToGSProAsHeartbeatAndPlaysTheSoundOncePerReady()
    {
        StartWithGSPro();
        ConnectDevice();
        m_GSPro.Send("{\"Code\":202}");
        // Ready reaches GSPro as a heartbeat that reports the ball detected but carries no ball
        // data.
        var heartbeat = JObject.Parse(m_GSPro.Next("\"LaunchMonitorIsReady\":true"))["ShotDataOptions"];
        Assert.True((bool)heartbeat["IsHeartBeat"] && (bool)heartbeat["LaunchMonitorBallDetected"] && !(bool)heartbeat["ContainsBallData"]);
        Run(3.5);
        // The sound is counted by log lines and must play only once during the 3.5 s.
        Assert.Equal(1, Count(Log(), "AudioSource: playing"));

        m_GSPro.Send("{\"Code\":203}");
        Run(0.3);
        m_GSPro.Send("{\"Code\":202}");
        Until(() => Count(Log(), "AudioSource: playing") == 2, 3);
    }

    // Job 7
    [Fact]
    public void ShotsGoToGSProAsBallAndClubData()
    {
        StartWithGSPro();
        ConnectDevice();
        // A ball-data message numbered 101 arrives on connecting, before any swing.
        var zero = JObject.Parse(m_GSPro.Next("\"ContainsBallData\":true"));
        Assert.Equal(101, (int)zero["ShotNumber"]);

        for (var shot = 102; shot <= 103; shot++)
        {
            m_GSPro.Send("{\"Code\":202}");
            Until(() => Device.IsDetecting);
            Run(0.3);
            // The swing speeds are 60 and 61 m/s, for example 60 × 2.23694 = 134.2164 mph. GSPro
            // gets the spin axis negated (-4.25), unlike the AwsomeGolf tests.
            Swing($"{shot - 42} 12.5 -1.5 2800 4.25 2790 -207 2.1 -1.3 -3.4 14.2");
            var ball = JObject.Parse(m_GSPro.Next("\"ContainsBallData\":true"));
            Assert.Equal(shot, (int)ball["ShotNumber"]);
            Assert.Equal((shot - 42) * 2.23694f, (float)ball["BallData"]["Speed"], 3);
            Assert.Equal(-4.25f, (float)ball["BallData"]["SpinAxis"]);
            Assert.Equal(12.5f, (float)ball["BallData"]["VLA"]);
            var club = JObject.Parse(m_GSPro.Next("\"ContainsClubData\":true"))["ClubData"];
            Assert.Equal(new[] { 2.1f, -1.3f, -3.4f, 14.2f }, new[] { "Path", "FaceToTarget", "AngleOfAttack", "Loft" }.Select(k => (float)club[k]));
            // The 200 answer stops this shot from being resent before the next round starts.
            m_GSPro.Send("{\"Code\":200,\"Message\":\"Ball Data received\"}");
            Until(() => Log().Contains("OnResponseMessage::200, Ball Data received"));
        }

        Assert.Equal(1, Count(Log(), "OnShotData[101]"));
    }

    // Job 14
    [Fact]
    public void ShotMessageIsSentAgainUntilGSProAnswers200()
    {
        StartWithGSPro();
        // Built directly, without any device, the message must come again within 2 s while
        // unanswered, and not after the 200 answer.
        new GSProShotMessage(Script<GSProConnector>(), new GSPro.BalllData { Speed = 120 }, 7).Send();
        m_GSPro.Next("\"ShotNumber\":7");
        m_GSPro.Next("\"ShotNumber\":7", 2);
        Run(0.3);
        m_GSPro.Send("{\"Code\":200,\"Message\":\"Ball Data received\"}");
        Run(1);
        Assert.DoesNotContain(m_GSPro.Messages, m => m.Contains("\"ShotNumber\":7"));
    }

    // Job 15
    [Fact]
    public void ConvertSpinDataSplitsSpinIntoBackAndSide()
    {
        var go = new GameObject("spin");
        // The expected values match back = spin × cos(axis) and side = spin × sin(axis): 3000 at
        // 30° gives 2598.08 and 1500, and at -90° gives 0 and -3000.
        go.AddComponent<ShotGenerator>().ConvertSpinData(3000, 30, out var back, out var side);
        Assert.Equal(2598.08f, back, 2);
        Assert.Equal(1500f, side, 2);
        go.AddComponent<AwsomeGolfTester>().ConvertSpinData(3000, -90, out back, out side);
        Assert.Equal(0f, back, 2);
        Assert.Equal(-3000f, side, 2);
    }

    private sealed class Recorder : IDorvoRixBLEMessageHandler
    {
        public float[] Shot;

        public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi) { }
        public void OnBluetoothConnected() { }
        public void OnBluetoothDisconnected() { }
        public void OnReadyData(bool hasFind, bool isReady) { }
        public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside) => Shot = new[] { speed, angle, dir, srate, saxis, sback, sside };
        public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft) { }
    }

    /// <summary>
    /// The two numbers after each string are the string lengths, 36 for the identifier.
    /// </summary>
    private static void Notify(DRANOFENConnector connector, string hex) =>
        typeof(DRANOFENConnector).GetMethod("OnCharacteristicValueChanged", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(connector, new object[] { "86602102-6b7e-439a-bdd1-489a3213e9bb", 36, hex, hex.Length });

    [Fact]
    public void ShotValueOfMinus32768IsReadAsZero()
    {
        var connector = new GameObject("device").AddComponent<DRANOFENConnector>();
        var recorder = new Recorder();
        connector.AddHandler(recorder);
        Notify(connector, "1102010080E2040080F00A2B01E60A31FF");
        // Speed and direction are expected as 0, while the other five values decode as given.
        Assert.Equal(new[] { 0f, 12.5f, 0f, 2800f, 2.99f, 2790f, -207f }, recorder.Shot);
    }

    [Fact]
    public void IdleWhileDetectingRearmsDetectionTheSecondTime()
    {
        var connector = new GameObject("device").AddComponent<DRANOFENConnector>();
        var queue = (System.Collections.Concurrent.ConcurrentQueue<byte[]>)GetField(typeof(DRANOFENConnector), "m_Queue");
        connector.Detect(1);
        // What is checked is the queue count: one write after the two identical payloads, and two
        // after the differing one, with detection still on.
        Notify(connector, "71030100");
        Notify(connector, "71030100");
        Assert.Single(queue);
        Notify(connector, "71030200");
        Assert.Equal(2, queue.Count);
        Assert.True(connector.IsDetecting);
    }
}
