/*
 * These tests cover the services around the GSPro scene: the ready-sound settings, the version
 * check, the usage report, and the user report scene. A local WebServer supplies the server
 * version and collects usage report bodies. A Listener on 921 lets the GSPro connection come up,
 * and ConnectDevice and Detect drive the device side. Report files are read back from the
 * UserReports folder under persistentDataPath.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Velsalio.Services;
using Xunit;

public class ServicesTests : ProgramTest
{
    /// <summary>
    /// This waits only for the scene to load, not for any connection.
    /// </summary>
    private static void StartGSPro()
    {
        Start("GSPro");
        Until(() => Engine.LoadedScenes.Contains("GSPro"));
    }

    // Job 8: saved on exit, restored at the next start; no sound when the toggle is off.
    [Fact]
    public void ReadySoundSettingsAreKeptAcrossStarts()
    {
        StartGSPro();
        Input("slide", "ballReadySoundSlider", "0.8");
        Input("toggle", "ballReadySoundToggle", "off");
        // Quitting is what saves the slider and toggle. The next StartGSPro must read them back.
        Engine.Quit();

        StartGSPro();
        Assert.Equal(0.8f, Get<Slider>("ballReadySoundSlider").value);
        Assert.False(Get<Toggle>("ballReadySoundToggle").isOn);
        ConnectDevice();
        // With the toggle off, a detection followed by a second of frames must log no playback.
        // After the toggle is turned back on, the next detection plays at the restored 0.8.
        Script<DRANOFENConnector>().Detect(1);
        Run(1);
        Assert.DoesNotContain("AudioSource: playing", Log());

        Input("toggle", "ballReadySoundToggle", "on");
        Script<DRANOFENConnector>().Detect(1);
        Until(() => Log().Contains("AudioSource: playing audioClip at volume 0.8"));
    }

    // Job 9
    [Theory]
    [InlineData("1.3.0", "The new version available!!   v1.2.0", true)]
    [InlineData("1.2.0", "v1.2.0", false)]
    [InlineData(null, "v1.2.0", false)]
    public void VersionCheckOffersTheStoreOnlyForANewerVersion(string server, string text, bool newer)
    {
        // A null server means no WebServer, which a using statement accepts. The version request
        // then fails and logs an error. The server is disposed as soon as the version text
        // appears, before the assertions run.
        using (server == null ? null : new WebServer(server))
        {
            StartGSPro();
            Until(() => Text("versionText") != "");
        }

        Assert.Equal(text, Text("versionText"));
        Assert.Equal(newer ? Color.blue : Color.black, ColorOf("versionText"));
        Assert.Equal(newer, Get<Button>("versionButton").interactable);
        Assert.Equal(server == null, Log().Contains("Get server version error"));
    }

    /// <summary>
    /// As the rows show, a missing trailing part counts as lower: "1.2" needs "1.2.1", but "1.2.1"
    /// does not need "1.2". An empty client version never asks for an update.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.3.0", true)]
    [InlineData("1.3.0", "1.2.9", false)]
    [InlineData("1.2.0", "1.2.0", false)]
    [InlineData("1.2", "1.2.1", true)]
    [InlineData("1.2.1", "1.2", false)]
    [InlineData("", "1.3.0", false)]
    public void NeedUpdateComparesVersionsPartByPart(string client, string server, bool expected)
    {
        Assert.Equal(expected, VersionChecker.NeedUpdate(client, server));
    }

    // Job 10
    [Fact]
    public void UsageIsReportedOnceGSProAndTheDeviceAreConnected()
    {
        using var web = new WebServer("1.2.0");
        using var gspro = new Listener(921);
        StartGSPro();
        // With GSPro reachable but no device, a full second of frames must send no report.
        Run(1);
        Assert.Empty(web.Usage);
        ConnectDevice();
        string body = null;
        Until(() => web.Usage.TryTake(out body)); // frames must run for the report to start
        Assert.Contains("cn=gspro&sn=DRX-SIM-000123", body);
        Until(() => Log().Contains("serial number:DRX-SIM-000123 uses gspro"));
    }

    [Fact]
    public void FailedUsageReportLogsTheError()
    {
        using var gspro = new Listener(921);
        StartGSPro();
        ConnectDevice();
        // No WebServer runs here, so both requests are refused.
        Until(() => Count(Log(), "Connection refused") == 2); // the version check's, then the usage report's
        Assert.DoesNotContain("uses gspro", Log());
    }

    private static void OpenReport()
    {
        StartGSPro();
        Input("click", "reportButton");
        Until(() => Engine.LoadedScenes.Contains("UserReporting"));
        Run(0.1);
    }

    /// <summary>
    /// This returns an empty array while the folder does not exist yet, so Empty and Single work
    /// before the first report.
    /// </summary>
    private static string[] Reports() => Directory.Exists(Path.Combine(Application.persistentDataPath, "UserReports")) ? Directory.GetFiles(Path.Combine(Application.persistentDataPath, "UserReports")) : new string[0];

    // Job 11
    [Fact]
    public void UserReportIsSentWithEmailDescriptionAndLogs()
    {
        OpenReport();
        // Submitting with both fields empty must write no report file.
        Input("click", "submitButton");
        Run(0.2);
        Assert.Empty(Reports());

        Input("type", "emailInput", "golfer@example.com");
        Input("type", "descriptionInput", "The ball went left");
        Input("click", "submitButton");
        Assert.True(Find("successPopup").activeSelf);
        // Single requires exactly one file. The email appears both as the summary and as the value
        // of the User dimension, which comes second after Day. The first screenshot's values must
        // be 450 and 580.
        var report = JObject.Parse(File.ReadAllText(Reports().Single()));
        Assert.Equal("golfer@example.com", (string)report["Summary"]);
        Assert.Equal("The ball went left", (string)report["Description"]);
        Assert.Equal(new[] { "Day", "User" }, report["Dimensions"].Select(d => (string)d["Name"]));
        Assert.Equal("golfer@example.com", (string)report["Dimensions"][1]["Value"]);
        Assert.Contains("Player.log", report["Attachments"].Select(a => (string)a["FileName"]));
        Assert.Equal(new[] { 450, 580 }, report["Screenshots"][0].Values<int>());

        // The scene must still be loaded 1.5 s after submitting and must unload within one more
        // second.
        Run(1.5);
        Assert.Contains("UserReporting", Engine.LoadedScenes);
        Until(() => !Engine.LoadedScenes.Contains("UserReporting"), 1);
    }

    [Fact]
    public void CancelClosesTheUserReport()
    {
        OpenReport();
        Input("click", "cancelButton");
        Until(() => !Engine.LoadedScenes.Contains("UserReporting"), 1);
    }

    [Fact]
    public void FailedSendShowsTheErrorPopup()
    {
        OpenReport();
        // A plain file takes the path where the reports folder would go, so saving the report
        // fails.
        File.WriteAllText(Path.Combine(Application.persistentDataPath, "UserReports"), "");
        Input("type", "descriptionInput", "The ball went left");
        Input("click", "submitButton");
        Assert.True(Find("errorPopup").activeSelf);
        // After 2.2 s the error popup is gone, but the report scene stays open.
        Run(2.2);
        Assert.Null(Find("errorPopup"));
        Assert.Contains("UserReporting", Engine.LoadedScenes);
    }
}
