/*
 * Shared test plumbing. ProgramTest resets static state of the socket manager and device connector
 * by reflection before each test, since xUnit builds a new instance per test. It points HOME, the
 * shot file and the web host at a fresh temporary folder and offers helpers that advance the
 * engine frame by frame. Listener is a single-client TCP server that splits the received stream
 * into JSON messages with SocketManager.GetJsonResponse. WebServer answers every request with a
 * fixed version and keeps usage report bodies.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Velsalio.Services;
using Xunit;

// Starts a program as the player does, with a fresh data folder, swing file and closed web host.
public abstract class ProgramTest : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives each test its own folder.
    /// </summary>
    protected readonly string m_Home = Path.Combine(Path.GetTempPath(), "connector-tests", Guid.NewGuid().ToString("N"));

    protected ProgramTest()
    {
        foreach (var connector in Engine.Objects().Select(o => o.GetComponent<DRANOFENConnector>()).Where(c => c != null))
        {
            SetField(connector, "m_bIsConnected", false);
        }

        // The handlers are cleared both before and after 0.3 s of frames, so anything set while
        // those frames ran is cleared too.
        SocketManager.Disconnect();
        SetField(typeof(SocketManager), "m_Handlers", null);
        Engine.RunUntil(() => false, 0.3);
        SetField(typeof(SocketManager), "m_Handlers", null);
        SetField(typeof(SocketManager), "m_IsConnected", false);
        // Resets the singleton's Quitting property through its backing field.
        SetField(typeof(SingletonMonoBehaviour<SocketManager>), "<Quitting>k__BackingField", false);
        ((StringBuilder)GetField(typeof(SocketManager), "m_buffer")).Clear();
        ((System.Collections.Generic.Queue<byte[]>)GetField(typeof(SocketManager), "m_Queue")).Clear();
        SetField(typeof(DRANOFENConnector), "m_Queue", new ConcurrentQueue<byte[]>());
        Unity.Services.UserReporting.UserReportingService.Instance.ClearOngoingReport();
        Directory.CreateDirectory(m_Home);
        // The shot file starts empty, and the web host points at port 1, where no server is
        // expected unless a WebServer replaces it.
        Environment.SetEnvironmentVariable("HOME", m_Home);
        Environment.SetEnvironmentVariable("DORVORIX_SHOTS", Path.Combine(m_Home, "shots"));
        Environment.SetEnvironmentVariable("DORVORIX_OFF", null);
        Environment.SetEnvironmentVariable("UNITY_WEB_HOST", "http://127.0.0.1:1");
        File.WriteAllText(Path.Combine(m_Home, "shots"), "");
    }

    public virtual void Dispose()
    {
    }

    protected static void Start(string program) => Player.Start(program);

    protected static void Run(double seconds) => Engine.RunUntil(() => false, seconds);

    /// <summary>
    /// Fails with "timed out" when the condition does not hold within the given seconds of frames,
    /// 5 by default.
    /// </summary>
    protected static void Until(Func<bool> condition, double seconds = 5) => Assert.True(Engine.RunUntil(condition, seconds), "timed out");

    protected static void Input(params string[] line) => Player.Apply(line);

    protected static GameObject Find(string name) => Player.Find(name);

    protected static T Get<T>(string name) => Find(name).GetComponent<T>();

    protected static string Text(string name) => Get<TMP_Text>(name).text;

    protected static Color ColorOf(string name) => Get<Graphic>(name).color;

    protected static T Script<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectOfType<T>();

    /// <summary>
    /// FileShare.ReadWrite lets the log be read while the player still has it open for writing.
    /// </summary>
    protected static string Log() => new StreamReader(new FileStream(Path.Combine(Application.persistentDataPath, "Player.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite)).ReadToEnd();

    /// <summary>
    /// Counts non-overlapping occurrences as parts minus one: "a-b-c" split on "-" gives 3 parts,
    /// so 2.
    /// </summary>
    protected static int Count(string text, string part) => text.Split(new[] { part }, StringSplitOptions.None).Length - 1;

    protected static float[] Numbers(Newtonsoft.Json.Linq.JToken values) => values.Children<Newtonsoft.Json.Linq.JProperty>().Select(p => (float)p.Value).ToArray();

    // The club commands written to the device: "number-selection-hand".
    protected static string[] ClubCommands() => Log().Split('\n').Where(l => l.StartsWith("DRANOFENWrite:: 11-82")).Select(l => l.Substring(25, 8)).ToArray();

    /// <summary>
    /// Appends to the file that DORVORIX_SHOTS names, which the tests use as the source of device
    /// shots.
    /// </summary>
    protected void Swing(string values) => File.AppendAllText(Path.Combine(m_Home, "shots"), values + "\n");

    // Scans, connects to the device stand-in and waits for the connection.
    protected static void ConnectDevice()
    {
        Input("click", "scanButton");
        Until(() => Get<TMP_Dropdown>("dropdown").options.Count == 1);
        Input("click", "bleConnectButton");
        Until(() => Script<DRANOFENConnector>().IsConnected);
    }

    /// <summary>
    /// A Type as target means a static field, so no instance is passed.
    /// </summary>
    public static object GetField(object target, string name) => Field(target, name).GetValue(target is Type ? null : target);

    public static void SetField(object target, string name, object value) => Field(target, name).SetValue(target is Type ? null : target, value);

    private static FieldInfo Field(object target, string name)
    {
        // Walks base types because GetField does not return private fields declared on a base
        // class.
        for (var type = target as Type ?? target.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null)
            {
                return field;
            }
        }

        throw new MissingFieldException(name);
    }
}

// A simulator on 127.0.0.1: takes one client and keeps each JSON message it receives.
public sealed class Listener : IDisposable
{
    private readonly TcpListener m_Listener;
    private TcpClient m_Client;

    public Listener(int port)
    {
        m_Listener = new TcpListener(IPAddress.Loopback, port);
        // ReuseAddress lets a new listener bind the port soon after an earlier test's listener
        // closed.
        m_Listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        m_Listener.Start();
        new Thread(Receive) { IsBackground = true }.Start();
    }

    public BlockingCollection<string> Messages { get; } = new BlockingCollection<string>();

    public System.Collections.Generic.List<string> Seen { get; } = new System.Collections.Generic.List<string>();

    public void Send(string message)
    {
        // Frames must run while waiting, so that the program gets to connect.
        Assert.True(Engine.RunUntil(() => m_Client != null, 5), "no client");
        var bytes = Encoding.UTF8.GetBytes(message);
        m_Client.GetStream().Write(bytes, 0, bytes.Length);
    }

    // The next message received that contains the text, skipping the others.
    public string Next(string contains, double seconds = 5)
    {
        // Non-matching messages are consumed for good and kept only in Seen for the failure text.
        // Messages after the match stay queued.
        string found = null;
        Assert.True(Engine.RunUntil(() =>
        {
            while (found == null && Messages.TryTake(out var message))
            {
                Seen.Add(message);
                found = message.Contains(contains) ? message : null;
            }

            return found != null;
        }, seconds), $"no message with {contains} in:\n{string.Join("\n", Seen)}");
        return found;
    }

    public void Dispose()
    {
        m_Client?.Close();
        m_Listener.Stop();
    }

    private void Receive()
    {
        // Closing in Dispose makes the blocked Accept or Read throw, and the empty catch then ends
        // the thread.
        try
        {
            m_Client = m_Listener.AcceptTcpClient();
            var stream = m_Client.GetStream();
            var buffer = new byte[4096];
            var text = new StringBuilder();
            int read;
            while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                string message;
                // Takes every message GetJsonResponse yields from the buffered text until it
                // returns an empty string.
                while ((message = SocketManager.GetJsonResponse(text)) != string.Empty)
                {
                    Messages.Add(message);
                }
            }
        }
        catch (Exception)
        {
        }
    }
}

// The maker's web server on 127.0.0.1:8089, answering the given version; keeps each usage report's body.
public sealed class WebServer : IDisposable
{
    private readonly HttpListener m_Listener = new HttpListener();

    public WebServer(string version)
    {
        // Overrides the harness's port-1 host, so the program reaches this server instead.
        Environment.SetEnvironmentVariable("UNITY_WEB_HOST", "http://127.0.0.1:8089");
        m_Listener.Prefixes.Add("http://127.0.0.1:8089/");
        m_Listener.Start();
        new Thread(() =>
        {
            // Try returns false once GetContext throws, for example after Dispose closes the
            // listener, which ends the loop.
            while (Try(out var context))
            {
                var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                if (context.Request.Url.AbsolutePath == "/v1/usage")
                {
                    Usage.Add(body);
                }

                // Every path, including /v1/usage, gets the same version answer.
                var answer = Encoding.UTF8.GetBytes("{\"GSProConnectorVersion\":\"" + version + "\"}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
    }

    public BlockingCollection<string> Usage { get; } = new BlockingCollection<string>();

    public void Dispose() => m_Listener.Close();

    private bool Try(out HttpListenerContext context)
    {
        try
        {
            context = m_Listener.GetContext();
            return true;
        }
        catch (Exception)
        {
            context = null;
            return false;
        }
    }
}
