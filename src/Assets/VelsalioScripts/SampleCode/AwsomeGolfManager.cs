/*
 * Bridges a Bluetooth launch monitor (DRANOFENConnector) and a TCP link to AwsomeGolf
 * (AwsomeGolfConnector) from one Unity screen. Awake creates both connectors and registers this
 * object as handler on each. Bluetooth callbacks turn readiness, ball and club readings into JSON
 * for AwsomeGolf. AwsomeGolf callbacks select the club, arm or disarm detection and request acks
 * or device info. A shot is assembled in two calls, OnShotData then OnClubData, and the last shot
 * and last ready message are cached so a rejected ack can resend them. Outgoing messages are sent
 * only while the AwsomeGolf connector reports IsConnected.
 */
using System.Collections;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Velsalio;
using Velsalio.Services;

using TMPro;
using Models = Velsalio.Models;

public class AwsomeGolfManager : MonoBehaviour, IDorvoRixMessageHandler, IDorvoRixBLEMessageHandler
{
    [Header("Scan Button")]
    [SerializeField] private Button scanButton;
    [SerializeField] private TMP_Text scanButtonText;

    [Space]
    [Header("Bluetooth List Dropdown")]
    [SerializeField] private TMP_Dropdown dropdown;

    [Space]
    [Header("Bluetooth Connect Button")]
    [SerializeField] private Button bleConnectButton;
    [SerializeField] private TMP_Text bleConnectButtonText;

    [Space]
    [Header("Bluetooth Connection State Circle")]
    [SerializeField] private Image bleCircle;

    [Space]
    [Header("Awsome Connect Button")]
    [SerializeField] private Button awsomeConnectButton;
    [SerializeField] private TMP_Text awsomeConnectButtonText;

    [Space]
    [Header("Awsome Connection State Circle")]
    [SerializeField] private Image awsomeCircle;

    [Space]
    [Header("Console log")]
    [SerializeField] private TMP_Text consolText;

    private AwsomeGolfConnector m_AwsomeConnector;
    private DRANOFENConnector m_DRANOFENConnector;
    private StringBuilder m_Log = new StringBuilder();

    /// <summary>
    /// Metres per second to miles per hour; OnShotData multiplies incoming speed by it, so 30 m/s
    /// becomes about 67.1 mph.
    /// </summary>
    private readonly float k_ms2mph = 2.23694f; 
    
    private void Awake()
    {
        Screen.SetResolution(450, 580, false);

        // Create AwsomeGolf connector
        m_AwsomeConnector = new AwsomeGolfConnector();
        // Created with new rather than added to the GameObject; OnDestroy removes this handler
        // again.
        m_AwsomeConnector.AddHandler(this);

        // Create DRANOFEN connector
        m_DRANOFENConnector = gameObject.AddComponent<DRANOFENConnector>();
        // Init and AddHandler both run here in Awake, before Start or any button can use the
        // Bluetooth connector.
        m_DRANOFENConnector.Init();
        m_DRANOFENConnector.AddHandler(this);

        // Register button callback
        scanButton.onClick.AddListener(BTScanButton_Click);
        bleConnectButton.onClick.AddListener(BTConnectButton_Click);
        awsomeConnectButton.onClick.AddListener(awsomeConnectButton_Click);
    }

    private void Start()
    {
        // Tries to reach AwsomeGolf on startup; the button can retry later once a disconnect
        // re-enables it.
        awsomeConnectButton_Click();
    }

    private void OnDestroy()
    {
        if (m_AwsomeConnector != null && this != null)
        {
            m_AwsomeConnector.RemoveHandler(this);
        }

        if (m_DRANOFENConnector != null && this != null)
        {
            m_DRANOFENConnector.RemoveHandler(this);
            m_DRANOFENConnector.Disconnect();
        }
    }

    /// <summary>
    /// Turns the circle green and relabels and re-enables the connect button that
    /// BTConnectButton_Click disabled, then reports a True/Ok device status if AwsomeGolf is
    /// connected.
    /// </summary>
    public void OnBluetoothConnected()
    {
        UpdateBTCircleColor(true);
        UpdateBTConnectButtonState(true);
        UpdateConsoleLog("Connected bluetooth");

        string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(new DRANOFENDeviceStatus("True", "Ok"));

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(sndMsg);
        }
    }

    /// <summary>
    /// Mirror of OnBluetoothConnected: red circle, Connect label and a False/Ok status.
    /// </summary>
    public void OnBluetoothDisconnected()
    {
        UpdateBTCircleColor(false);
        UpdateBTConnectButtonState(false);
        UpdateConsoleLog("Disconnected bluetooth");

        string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(new DRANOFENDeviceStatus("False", "Ok"));

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(sndMsg);
        }
    }

    /// <summary>
    /// Each new name goes into the dropdown once; any result also cancels the pending scan timeout
    /// so it will not stop the scan.
    /// </summary>
    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
        UpdateBTItmeDropdown(name);

        if (bleScanTimeCouroutine != null)
        {
            StopCoroutine(bleScanTimeCouroutine);
        }
    }

    public void OnReadyData(bool hasFind, bool isReady)
    {
        // Suppresses repeats. After Ready, another isReady true returns here, while isReady false
        // builds and sends NotReady. The first call always sends because _readyMessage is still
        // null.
        if (_readyMessage != null && isReady == _readyMessage.Command.Equals("Ready"))
        {
            return;
        }

        // Kept so OnAckMessage can resend it if AwsomeGolf rejects it.
        _readyMessage = new DRANOFENMessage();
        _readyMessage.Command = isReady ? "Ready" : "NotReady";

        string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(_readyMessage);

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(sndMsg);
        }
    }

    /// <summary>
    /// Holds the shot being built and, after sending, the last shot for a retry in OnAckMessage.
    /// </summary>
    DRANOFENShotData _shotData = null;
    DRANOFENMessage _readyMessage = null;

    /// <summary>
    /// Last club selection sent to SetClub; -1 makes the first matched player data always call
    /// SetClub, since handedness and every table value are zero or above.
    /// </summary>
    int m_Handed = -1;
    int m_ClubNum = -1;
    int m_RealSel = -1;

    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside)
    {
        Debug.Log("\n-------------------------------------------------------------------------------------------------");

        // Speed is converted before clamping, so the 223.694 mph bound equals 100 m/s; 30 m/s
        // becomes about 67.1 mph and passes unchanged.
        speed *= k_ms2mph;
        // Replaces any earlier shot; nothing is sent until OnClubData completes it.
        _shotData = new DRANOFENShotData(null, null);
        _shotData.BallData = new BallData(
            Mathf.Clamp(speed, 0, 223.694f),
            Mathf.Clamp(angle, 0, 70),
            Mathf.Clamp(dir, -40, 40),
            Mathf.Clamp(srate, 0, 12000),
            Mathf.Clamp(saxis, -90, 90),
            Mathf.Clamp(sback, -2000, 12000),
            Mathf.Clamp(sside, -6000, 6000)
        );
    }

    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        // Club data without preceding ball data is dropped, so OnShotData must arrive first for a
        // shot to reach AwsomeGolf.
        if (_shotData == null)
        {
            return;
        }

        // Clamping
        // SmashFactor not supported
        _shotData.ClubData = new ClubData(
            Mathf.Clamp(faceAngle, 0.0f, 100.0f),
            Mathf.Clamp(attackAngle, -40.0f, 40.0f),
            Mathf.Clamp(path, -40.0f, 40.0f),
            Mathf.Clamp(dynamicLoft, 0.0f, 90.0f)
        );

        // _shotData is not cleared after sending, so a later club report without new ball data
        // resends the old ball values with the new club values.
        string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(_shotData);

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(sndMsg);
        }

        Debug.Log($"OnClubData::{path}, {faceAngle}, {attackAngle}, {dynamicLoft}");
    }

    // Received player data from AwsomeGolf external device
    private readonly System.Collections.Generic.Dictionary<string, Models.ClubInfo> m_ClubDic = new System.Collections.Generic.Dictionary<string, Models.ClubInfo>()
    {
        {"Driver", new Models.ClubInfo(Models.ClubInfo.ClubType.driver, 4, 2, 2)},

        {"2 Wood", new Models.ClubInfo(Models.ClubInfo.ClubType.wood3, 5, 1, 3)},
        {"3 Wood", new Models.ClubInfo(Models.ClubInfo.ClubType.wood3, 5, 1, 3)},
        {"4 Wood", new Models.ClubInfo(Models.ClubInfo.ClubType.wood3, 5, 1, 3)},

        {"2 Hybrid", new Models.ClubInfo(Models.ClubInfo.ClubType.wood3, 5, 1, 3)},
        {"3 Hybrid", new Models.ClubInfo(Models.ClubInfo.ClubType.wood3, 5, 1, 3)},

        {"5 Wood", new Models.ClubInfo(Models.ClubInfo.ClubType.wood5, 5, 1, 5)},
        {"6 Wood", new Models.ClubInfo(Models.ClubInfo.ClubType.wood5, 5, 1, 5)},
        {"7 Wood", new Models.ClubInfo(Models.ClubInfo.ClubType.wood5, 5, 1, 5)},

        {"4 Hybrid", new Models.ClubInfo(Models.ClubInfo.ClubType.wood3, 5, 1, 3)},
        {"5 Hybrid", new Models.ClubInfo(Models.ClubInfo.ClubType.wood3, 5, 1, 3)},

        {"3 Iron", new Models.ClubInfo(Models.ClubInfo.ClubType.iron4, 6, 0, 4)},
        {"4 Iron", new Models.ClubInfo(Models.ClubInfo.ClubType.iron4, 6, 0, 4)},
        {"5 Iron", new Models.ClubInfo(Models.ClubInfo.ClubType.iron5, 6, 0, 5)},
        {"6 Iron", new Models.ClubInfo(Models.ClubInfo.ClubType.iron6, 6, 0, 6)},
        {"7 Iron", new Models.ClubInfo(Models.ClubInfo.ClubType.iron7, 6, 0, 7)},
        {"8 Iron", new Models.ClubInfo(Models.ClubInfo.ClubType.iron8, 6, 0, 8)},
        {"9 Iron", new Models.ClubInfo(Models.ClubInfo.ClubType.iron9, 6, 0, 9)},

        {"Pitching Wedge", new Models.ClubInfo(Models.ClubInfo.ClubType.P_Wedge, 6, 0, 10)},
        {"Gap Wedge", new Models.ClubInfo(Models.ClubInfo.ClubType.A_Wedge, 6, 0, 11)},
        {"Sand Wedge", new Models.ClubInfo(Models.ClubInfo.ClubType.S_Wedge, 6, 0, 12)},
        {"Lob Wedge", new Models.ClubInfo(Models.ClubInfo.ClubType.S_Wedge, 6, 0, 12)},

        {"Putter", new Models.ClubInfo(Models.ClubInfo.ClubType.putter, 7, 3, 1)},
    };

    /// <summary>
    /// Club names are looked up in m_ClubDic, where several names share identical entries (2 to 4
    /// Wood and the 2 to 5 Hybrids, for example), so switching among them triggers no new SetClub.
    /// </summary>
    public void OnPlayerDataMessage(string handed, string clubType)
    {
        Debug.Log($"OnPlayerDataMessage:: {handed}, {clubType}");

        // Anything other than exactly "Left" becomes 0.
        int hd = handed.Equals("Left") ? 1 : 0;

        // An empty club name returns before detection starts and before any ack is sent.
        if (string.IsNullOrEmpty(clubType))
        {
            return;
        }

        // An unknown club name skips SetClub but still starts detection and sends the ack.
        if (m_ClubDic.TryGetValue(clubType, out var clubInfo))
        {
            // SetClub goes out only when something changed, then the cache is updated to match.
            if (m_Handed != hd || m_ClubNum != clubInfo.num || m_RealSel != clubInfo.realSel)
            {
                m_DRANOFENConnector.SetClub(hd, clubInfo.realSel, clubInfo.num);
                m_Handed = hd;
                m_ClubNum = clubInfo.num;
                m_RealSel = clubInfo.realSel;
            }
        }

        // Accepted player data also starts detection, even without an Arm message.
        if (!m_DRANOFENConnector.IsDetecting)
        {
            m_DRANOFENConnector.Detect(1);
        }

        string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(new DRANOFENAck("PlayerData", "Ok"));

        UpdateConsoleLog("> " + sndMsg);

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(sndMsg);
        }
    }

    // Received start message from AwsomeGolf external device
    public void OnArmMessage(bool isArm)
    {
        Debug.Log($"OnArmMessage:: {isArm}");

        // if Arm message, running detection
        if (!m_DRANOFENConnector.IsDetecting && isArm)
        {
            // Detect is called only on a real change: 1 on Arm while idle, 0 on Disarm while
            // detecting; a repeated Arm or Disarm is still acknowledged.
            m_DRANOFENConnector.Detect(1);
        }
        else if (m_DRANOFENConnector.IsDetecting && !isArm)
        {
            m_DRANOFENConnector.Detect(0);
        }

        string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(new DRANOFENAck(isArm ? "Arm" : "Disarm", "Ok"));

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(sndMsg);
        }
    }

    // Received hit complete message from AwsomeGolf external device
    public void OnShotCompleteMessage()
    {
        Debug.Log("OnShotCompleteMessage");
    }

    // Received disconect request from AwsomeGolf external device
    public void OnDisconnectMessage()
    {
        Debug.Log("OnDisconnectMessage");

        // Only the Bluetooth link is dropped; the AwsomeGolf TCP link stays as it is.
        if (m_DRANOFENConnector != null && m_DRANOFENConnector.IsConnected)
        {
            m_DRANOFENConnector.Disconnect();
        }
    }

    public void OnAckMessage(string received, string status)
    {
        Debug.Log($"OnAckMessage::{received}, {status}");

        // Only a non-Ok status triggers a resend, and only for the cached kinds: SendShot resends
        // _shotData, Ready or NotReady resends _readyMessage; other rejections are just logged.
        if (!status.Equals("Ok"))
        {
            if (received.Equals("SendShot"))
            {
                if (_shotData != null)
                {
                    string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(_shotData);
                    UpdateConsoleLog("Retry to send shot data");
                   
                    if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
                    {
                        m_AwsomeConnector.SendMessage(sndMsg);
                    }
                }
            }
            else if (received.Equals("Ready") || received.Equals("NotReady"))
            {
                if (_readyMessage != null)
                {
                    string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(_readyMessage);
                    UpdateConsoleLog("Retry to send ready");

                    if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
                    {
                        m_AwsomeConnector.SendMessage(sndMsg);
                    }
                }
            }
        }
    }

    public void OnGetDeviceInfoMessage()
    {
        string deviceId = string.Empty;
        string deviceUuid = string.Empty;

        // Without a Bluetooth link the reply still goes out, with empty id and uuid.
        if (m_DRANOFENConnector != null && m_DRANOFENConnector.IsConnected)
        {
            deviceId = "DorvoRix";
            deviceUuid = m_DRANOFENConnector.GetDeviceUuid();
        }
        
        Debug.Log($"OnGetDeviceInfoMessage:: {deviceId}, {deviceUuid}");

        string sndMsg = Newtonsoft.Json.JsonConvert.SerializeObject(new DRANOFENDeviceInfo(deviceId, deviceUuid));

        if (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.SendMessage(sndMsg);
        }
    }

    /// <summary>
    /// The connect button is disabled while the AwsomeGolf link is up and enabled again after it
    /// drops.
    /// </summary>
    public void OnTCPCOnnectionStateChanged(bool isConnected)
    {
        UpdateAwsomeCircleColor(isConnected);

        if (isConnected)
        {
            UpdateConsoleLog("Connected AwsomeGolf");
            awsomeConnectButton.enabled = false;

            if (isConnected && !m_AwsomeConnector.IsConnected)
            {
                // Start heart beat task
                _ = Task.Run(async () =>
                {
                    DRANOFENMessage msg = new DRANOFENMessage();
                    msg.Command = "HeartBeat";

                    string serializedJson = Newtonsoft.Json.JsonConvert.SerializeObject(msg);

                    while (m_AwsomeConnector != null && m_AwsomeConnector.IsConnected)
                    {
                        await Task.Delay(10000);
                        m_AwsomeConnector.SendMessage(serializedJson);
                    }
                });
            }
        }
        else
        {
            UpdateConsoleLog("Disconnected from AwsomeGolf");
            awsomeConnectButton.enabled = true;
        }
    }

    // Bluetooth Handling
    private Coroutine bleScanTimeCouroutine;

    /// <summary>
    /// Starting a scan also starts a 10-second timeout; stopping cancels it and clears the
    /// reference.
    /// </summary>
    private void BTScanButton_Click()
    {
        // if ble is scanning
        if (m_DRANOFENConnector.IsScanning)
        {
            m_DRANOFENConnector.StopScan();
            UpdateConsoleLog("Stop scan ...");
            UpdateBTScanButtonState(false);

            if (bleScanTimeCouroutine != null)
            {
                StopCoroutine(bleScanTimeCouroutine);
                bleScanTimeCouroutine = null;
            }
        }
        else
        {
            m_DRANOFENConnector.StartScan();
            UpdateConsoleLog("Start scan ...");
            UpdateBTScanButtonState(true);

            bleScanTimeCouroutine = StartCoroutine(CheckBleConnectTimeOutCoroutine());
        }
    }

    /// <summary>
    /// Waits 10 real-time seconds, unaffected by Time.timeScale; an empty dropdown then logs a hint
    /// and calls BTScanButton_Click, which stops a still-running scan.
    /// </summary>
    private IEnumerator CheckBleConnectTimeOutCoroutine()
    {
        yield return new WaitForSecondsRealtime(10.0f);

        if (dropdown.options.Count == 0)
        {
            UpdateConsoleLog("Make sure Bluetooth is available and the launch monitor is powered on.");
            BTScanButton_Click();
        }
    }

    /// <summary>
    /// Disconnecting first stops detection, then runs Disconnect on a worker thread.
    /// </summary>
    private void BTConnectButton_Click()
    {
        if (m_DRANOFENConnector.IsConnected)
        {
            // if dorvorix is working, disable detection
            if (m_DRANOFENConnector.IsDetecting)
            {
                m_DRANOFENConnector.Detect(0);
            }

            _ = Task.Run(() =>
            {
                m_DRANOFENConnector.Disconnect();
            });
        }
        else
        {
            // If ble scan is in progress, stop it
            if (m_DRANOFENConnector.IsScanning)
            {
                m_DRANOFENConnector.StopScan();
                UpdateConsoleLog("Stop scan ...");
                scanButtonText.text = "Scan";
            }

            // Connects to whatever name the caption shows; UpdateBTItmeDropdown fills it with the
            // first scanned name.
            string deviceName = dropdown.captionText.text;

            if (!string.IsNullOrEmpty(deviceName))
            {
                // The button stays disabled until OnBluetoothConnected or OnBluetoothDisconnected
                // re-enables it through UpdateBTConnectButtonState.
                _ = Task.Run(() =>
                {
                    m_DRANOFENConnector.Connect(deviceName);
                });

                // Disable connect button to prevent double click
                bleConnectButton.enabled = false;
            }
        }
    }

    // AwsomeGolf Connection Handling
    private void awsomeConnectButton_Click()
    {
        if (m_AwsomeConnector == null)
        {
            return;
        }

        if (!m_AwsomeConnector.IsConnected)
        {
            m_AwsomeConnector.ConnectToAwsomeGolf();
        }
    }

    // Console log update
    private void UpdateConsoleLog(string message)
    {
        // The log is never trimmed, so its whole history is rewritten into consolText on every
        // message.
        m_Log.AppendLine(message);
        consolText.text = m_Log.ToString();
    }

    // Dropdown UI Update
    private void UpdateBTItmeDropdown(string name)
    {
        bool isSame = false;

        for (int i = 0; i < dropdown.options.Count; i++)
        {
            if (dropdown.options[i].text.Equals(name))
            {
                isSame = true;
                break;
            }
        }

        if (isSame)
        {
            return;
        }

        dropdown.options.Add(new TMP_Dropdown.OptionData(name));

        // Setting the caption for the first entry gives BTConnectButton_Click a name even if the
        // user never opens the dropdown.
        if (dropdown.options.Count == 1)
        {
            dropdown.captionText.text = dropdown.options[0].text;
        }

        UpdateConsoleLog($"Scanned {name} ...");
    }

    // BT Circle Color Update
    private void UpdateBTCircleColor(bool isConnected)
    {
        bleCircle.color = isConnected ? Color.green : Color.red;
    }

    private void UpdateBTScanButtonState(bool isScanning)
    {
        scanButtonText.text = isScanning ? "Stop" : "Scan";
        scanButton.enabled = true;
    }

    // BT Connect Button State Update
    private void UpdateBTConnectButtonState(bool isConnected)
    {
        bleConnectButtonText.text = isConnected ? "Disconnect" : "Connect";
        bleConnectButton.enabled = true;
    }

    // Awsome Circle Color Update
    private void UpdateAwsomeCircleColor(bool isConnected)
    {
        awsomeCircle.color = isConnected ? Color.green : Color.red;
    }
}
