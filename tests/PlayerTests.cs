/*
 * These tests drive the program through the ProgramTest helpers: each test starts a scene,
 * advances frames with Run or Until, and checks UI state, the log, or engine internals. The GSPro
 * tests open a Listener on port 921 to act as the server side and dispose it to drop the
 * connection. The GetJsonResponse tests call the static splitter directly on a StringBuilder; each
 * call takes the leading complete object off the buffer, so a second call returns whatever
 * follows.
 */
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using Velsalio.Services;
using Xunit;

public class PlayerTests : ProgramTest
{
    // Job 1: from "Init" the GSPro program connects to GSPro on 127.0.0.1:921.
    [Fact]
    public void GSProConnectsAtStartAndShowsItsLoss()
    {
        using var gspro = new Listener(921);
        Start("GSPro");
        Until(() => Engine.LoadedScenes.Contains("GSPro") && Text("consolText").Contains("Connected GSPro"));
        Assert.Equal(Color.green, ColorOf("gsproCircle"));
        Assert.False(Get<UnityEngine.UI.Button>("gsproConnectButton").enabled);

        // The five objects go out in one send, so they can arrive as a single read. The sleep lets
        // them land before the timed Run, so the 0.4 s limit checks that handling them does not
        // stall the frames.
        gspro.Send(string.Concat(Enumerable.Repeat("{\"Code\":200,\"Message\":\"x\"}", 5)));
        System.Threading.Thread.Sleep(100);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        Run(0.1);
        Assert.True(watch.Elapsed.TotalSeconds < 0.4, "messages blocked the frame loop");
        // The prefix before the text is 23 bytes. With 232 x's that makes 255 bytes, so é's two
        // UTF-8 bytes land at bytes 256 and 257. The log check passes only if the decoder carries
        // the split character into the next read.
        var text = new string('x', 232) + "é"; // its two bytes fall on both sides of the 256-byte read
        gspro.Send("{\"Code\":200,\"Message\":\"" + text + "\"}");
        Until(() => Log().Contains("OnResponseMessage::200, " + text));

        // Closing the listener is what makes the client see the connection as lost.
        gspro.Dispose();
        Until(() => Text("consolText").Contains("Disconnected from GSPro"));
        Assert.Equal(Color.red, ColorOf("gsproCircle"));
        Assert.True(Get<UnityEngine.UI.Button>("gsproConnectButton").enabled);
    }

    // Job 1: a refused connection shows as lost; a reconnect runs one send queue.
    [Fact]
    public void GSProRefusedShowsDisconnectedAndReconnectKeepsOneQueue()
    {
        Start("GSPro");
        Until(() => Engine.LoadedScenes.Contains("GSPro") && Text("consolText").Contains("Disconnected from GSPro"));
        Assert.Equal(Color.red, ColorOf("gsproCircle"));

        // There are two rounds of connect-by-button and drop, so a second reconnect has a chance
        // to add a second loop.
        for (var i = 0; i < 2; i++)
        {
            using var gspro = new Listener(921);
            Input("click", "gsproConnectButton");
            Until(() => Script<GSProConnector>().IsConnected);
            gspro.Dispose();
            Until(() => !Script<GSProConnector>().IsConnected);
        }

        // The engine's private coroutine list is read by reflection. After both reconnects,
        // exactly one unfinished coroutine owned by a SocketManager must remain.
        var coroutines = (System.Collections.IEnumerable)GetField(typeof(Engine), "s_Coroutines");
        Assert.Single(coroutines.Cast<object>(), c => GetField(c, "m_Owner") is SocketManager && !(bool)GetField(c, "m_Done"));
    }

    // Job 12: the console's content height follows its text.
    [Fact]
    public void ConsoleContentGrowsWithItsText()
    {
        Start("VirtualSimulator");
        Run(0.1);
        Input("type", "_portInputField", "x");
        Input("click", "_connectButton");
        Input("click", "_connectButton");
        Run(0.1);
        // The port "x" is rejected on each click, which adds one console line per click. Two lines
        // give twice the line height, plus 20.
        Assert.Equal(2 * TMPro.TMP_Text.k_LineHeight + 20, Get<RectTransform>("_contentRectTransform").sizeDelta.y);
    }

    // Job 13: Tab moves the selection to the next field down.
    [Fact]
    public void TabSelectsTheNextField()
    {
        Start("VirtualSimulator");
        Run(0.1);
        Input("click", "_ipInputField");
        Input("key", "Tab");
        Run(0.1);
        Assert.Equal("_portInputField", EventSystem.current.currentSelectedGameObject.name);
    }

    /// <summary>
    /// The first row has two objects back to back. The second row nests an object, so the split
    /// cannot stop at the first closing brace. Once nothing is left, the call returns "".
    /// </summary>
    [Theory]
    [InlineData("{\"Code\":202}{\"Code\":203}", "{\"Code\":202}", "{\"Code\":203}")]
    [InlineData("{\"Code\":201,\"Player\":{\"Club\":\"DR\"}}", "{\"Code\":201,\"Player\":{\"Club\":\"DR\"}}", "")]
    public void GetJsonResponseTakesWholeObjects(string received, string first, string second)
    {
        var buffer = new StringBuilder(received);
        Assert.Equal(first, SocketManager.GetJsonResponse(buffer));
        Assert.Equal(second, SocketManager.GetJsonResponse(buffer));
    }

    [Fact]
    public void GetJsonResponseJoinsAMessageSplitOverTwoReads()
    {
        var buffer = new StringBuilder("{\"Code\":200,\"Mess");
        // An incomplete object returns "" but stays in the buffer, so the appended rest completes
        // it on the next call.
        Assert.Equal("", SocketManager.GetJsonResponse(buffer));
        buffer.Append("age\":\"Ball Data received\"}");
        Assert.Equal("{\"Code\":200,\"Message\":\"Ball Data received\"}", SocketManager.GetJsonResponse(buffer));
    }
}
