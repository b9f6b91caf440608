/*
 * Drives a test window that plays the device side of a socket protocol. It owns a
 * VirtualSimualtorConnector, registers itself as its handler, and answers server commands such as
 * Arm, PlayerData and GetDeviceInfo with JSON replies. Buttons build Ready/NotReady, device status
 * and shot messages from the input fields, and a background heartbeat runs while connected.
 * Console lines are prefixed '<' for received, '>' for sent and '-' for local notes. Most replies
 * are logged whether or not a connection exists, but they are sent only when the connector reports
 * one.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velsalio;
using Velsalio.Services;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class VirtualSimulatorManager : MonoBehaviour, IDorvoRixBLEMessageHandler, IDorvoRixMessageHandler
{
    [Header("Socket Info")]
    [SerializeField] private TMP_InputField _ipInputField = null;
    [SerializeField] private TMP_InputField _portInputField = null;
    [SerializeField] private Button _connectButton = null;
    [SerializeField] private Button _disconnectButton = null;
    [SerializeField] private Image _connectStateDotImage = null;

    [Space]
    [Header("Shot Data")]
    [SerializeField] private TMP_InputField _speedInput = null;
    [SerializeField] private TMP_InputField _launchAngleInput = null;
    [SerializeField] private TMP_InputField _launchDirectionInput = null;
    [SerializeField] private TMP_InputField _totalSpinInput = null;
    [SerializeField] private TMP_InputField _spinAxisInput = null;
    [SerializeField] private TMP_InputField _backSpinInput = null;
    [SerializeField] private TMP_InputField _sideSpinInput = null;
    
    [Space]
    [Header("Club Data")]
    [SerializeField] private TMP_InputField _clubPathInput = null;
    [SerializeField] private TMP_InputField _faceAngleInput = null;
    [SerializeField] private TMP_InputField _attackAngleInput = null;
    [SerializeField] private TMP_InputField _dynamicLoftInput = null;
    
    [Space]
    [Header("Simulation Buttons")]
    [SerializeField] private Button _sendShotButton = null;
    [SerializeField] private Button _readyButton = null;
    [SerializeField] private Button _notReadyButton = null;
    [SerializeField] private Button _deviceConnectedButton = null;
    [SerializeField] private Button _deviceDisconnectedButton = null;
    
    [Space]
    [Header("Console")]
    [SerializeField] private TMP_Text _console = null;
    [SerializeField] private Button _consoleClearButton = null;
    
    private VirtualSimualtorConnector _connector = null;
    private StringBuilder _log = new StringBuilder();
    /// <summary>
    /// Set by OnShotData and kept afterwards. OnClubData needs it and sends it with the club data
    /// attached.
    /// </summary>
    private DRANOFENShotData _shotData = null;
    /// <summary>
    /// The last Ready/NotReady message sent; OnReadyData uses it to suppress repeats.
    /// </summary>
    private DRANOFENMessage _readyData = null;
    /// <summary>
    /// Cancels the running heartbeat task and is replaced on each reconnect.
    /// </summary>
    private CancellationTokenSource _heartBeatCancellation = null;

    private void Awake()
    {
        Screen.SetResolution(1280, 720, false);
        
        _connector = new VirtualSimualtorConnector();
        // The connector registered with SocketManager in its constructor, so connection and
        // message callbacks reach this object from here on.
        _connector.AddHandler(this);
        
        _connectButton.onClick.AddListener(OnConnectButtonClick);
        _disconnectButton.onClick.AddListener(OnDisconnectButtonClick);
        _sendShotButton.onClick.AddListener(OnSendShotButtonClick);
        _readyButton.onClick.AddListener(OnReadyButtonClick);
        _notReadyButton.onClick.AddListener(OnNotReadyButtonClick);
        _deviceConnectedButton.onClick.AddListener(OnDeviceConnectedButtonClick);
        _deviceDisconnectedButton.onClick.AddListener(OnDeviceDisconnectedButtonClick);
        // Clearing empties the buffer and then appends an empty line, which leaves the console
        // showing a single blank line.
        _consoleClearButton.onClick.AddListener(() =>
        {
            _log.Clear();
            UpdateConsoleLog(string.Empty);
        });
    }

    public void OnArmMessage(bool isArm)
    {
        // Logs the command received, then replies with an Ack that names it and has status Ok.
        UpdateConsoleLog($"< {(isArm ? "Arm" : "DisArm")}");
        
        var message = JsonConvert.SerializeObject(new DRANOFENAck(isArm ? "Arm" : "DisArm", "Ok"));
        UpdateConsoleLog($"> {message}");
        
        if(_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(message);
        }
    }

    public void OnPlayerDataMessage(string handed, string clubType)
    {
        UpdateConsoleLog($"< Handedness : {handed}, Club : {clubType}");
        
        var message = JsonConvert.SerializeObject(new DRANOFENAck("PlayerData", "Ok"));
        UpdateConsoleLog($"> {message}");
        
        if(_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(message);
        }
    }

    public void OnTCPCOnnectionStateChanged(bool isConnected)
    {
        _connectStateDotImage.color = isConnected ? Color.green : Color.red;
        // Any earlier heartbeat is cancelled on every state change, so a reconnect does not leave
        // the old loop running alongside the new one.
        _heartBeatCancellation?.Cancel();

        if(isConnected)
        {
            _heartBeatCancellation = new CancellationTokenSource();
            var cancellationToken = _heartBeatCancellation.Token;
            // Runs on the thread pool, so SendMessage is called off Unity's main thread. The delay
            // comes before each send, so the first heartbeat leaves 10 seconds after connecting.
            // Cancellation makes Task.Delay throw, which ends the task. A dropped connection ends
            // it at the next loop check.
            Task.Run(async () =>
            {
                var statusData = new DRANOFENMessage();
                statusData.Command = "HeartBeat";
                
                var serializedJson = JsonConvert.SerializeObject(statusData);

                while(_connector != null && _connector.IsConnected)
                {
                    await Task.Delay(10000, cancellationToken);
                    _connector.SendMessage(serializedJson);
                }
            });
        }
    }

    public void OnShotCompleteMessage()
    {
        UpdateConsoleLog($"< Shot complete message from server");
    }

    public void OnAckMessage(string received, string status)
    {
        UpdateConsoleLog($"< Get Ack message {received}, {status}");
    }

    public void OnGetDeviceInfoMessage()
    {
        UpdateConsoleLog($"< Get device info message from server");
        
        // Unlike the other replies, this one is sent without being logged to the console.
        var message = JsonConvert.SerializeObject(new DRANOFENDeviceInfo("DorvoRix", "4c00142570d28782550"));
        
        if(_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(message);
        }
    }

    public void OnDisconnectMessage()
    {
        UpdateConsoleLog($"< disconect message from server");
    }

    public void OnBluetoothConnected()
    {
        // Reports the device as connected; the status value is the string "True", not a boolean.
        var message = JsonConvert.SerializeObject(new DRANOFENDeviceStatus("True", "Ok"));
        UpdateConsoleLog($"> {message}");
        
        if(_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(message);
        }
    }

    public void OnBluetoothDisconnected()
    {
        var message = JsonConvert.SerializeObject(new DRANOFENDeviceStatus("False", "Ok"));
        UpdateConsoleLog($"> {message}");
        
        if(_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(message);
        }
    }

    public void OnReadyData(bool hasFind, bool isReady)
    {
        // Skips the send when the requested state matches the last one sent. For example, Ready
        // then Ready sends once, while Ready, NotReady, Ready sends three messages. The first call
        // always sends because _readyData starts null.
        if (_readyData != null && isReady == _readyData.Command.Equals("Ready"))
        {
            return;
        }

        _readyData = new DRANOFENMessage();
        _readyData.Command = isReady ? "Ready" : "NotReady";
        
        var message = JsonConvert.SerializeObject(_readyData);
        UpdateConsoleLog($"> {message}");
        
        if(_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(message);
        }
    }

    public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
    {
        // Club data is only sent attached to a shot, so nothing happens until OnShotData has run
        // at least once.
        if (_shotData == null)
        {
            return;
        }
        
        // ClubData takes face angle, attack angle, path and loft in that order, which differs from
        // this method's parameter order. Each value is clamped first: a face angle of -5 becomes
        // 0, and a path of 55 becomes 40.
        _shotData.ClubData = new ClubData(Mathf.Clamp(faceAngle, 0, 100), Mathf.Clamp(attackAngle, -40, 40), Mathf.Clamp(path, -40, 40), Mathf.Clamp(dynamicLoft, 0, 90));
        
        // Serialises the whole shot, ball and club data together, as one message.
        var message = JsonConvert.SerializeObject(_shotData);
        UpdateConsoleLog($"> {message}");
        
        if(_connector != null && _connector.IsConnected)
        {
            _connector.SendMessage(message);
        }
    }

    public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
    {
    }

    public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside)
    {
        // Starts a new shot with no club data; nothing is sent until OnClubData follows.
        _shotData = new DRANOFENShotData(null, null);
        // Each ball value is clamped to its range; for example, a speed of 250 becomes 223.694 and
        // a back spin of -3000 becomes -2000.
        _shotData.BallData = new BallData(Mathf.Clamp(speed, 0, 223.694f), Mathf.Clamp(angle, 0, 70), Mathf.Clamp(dir, -40, 40), Mathf.Clamp(srate, 0, 12000), Mathf.Clamp(saxis, -90, 90), Mathf.Clamp(sback, -2000, 12000), Mathf.Clamp(sside, -6000, 6000));
    }

    public void OnConnectButtonClick()
    {
        // Ignored while connected; the result of the connect attempt arrives later through
        // OnTCPCOnnectionStateChanged.
        if (_connector.IsConnected)
        {
            return;
        }

        try
        {
            var ip = _ipInputField.text;
            // int.Parse throws on empty or non-numeric text, and the catch reports it. An
            // exception from Connect lands in the same catch and shows the same message.
            var port = int.Parse(_portInputField.text);
            
            _connector.Connect(ip, port);
            
            UpdateConsoleLog($"- Trying to connect {ip}:{port}");
        }
        catch
        {
            UpdateConsoleLog("- Invalid value on ip or port input field");
        }
    }

    public void OnDisconnectButtonClick()
    {
        if (!_connector.IsConnected)
        {
            return;
        }
        
        _connector.Disconnect();
    }

    public void OnSendShotButtonClick()
    {
        try
        {
            // float.Parse uses the current culture, and all eleven fields must parse; a single
            // failure means nothing is sent.
            float speed = float.Parse(_speedInput.text);
            float angle = float.Parse(_launchAngleInput.text);
            float dir =  float.Parse(_launchDirectionInput.text);
            float srate = float.Parse(_totalSpinInput.text);
            float saxis = float.Parse(_spinAxisInput.text);
            float sback = float.Parse(_backSpinInput.text);
            float sside = float.Parse(_sideSpinInput.text);
        
            float clubPath = float.Parse(_clubPathInput.text);
            float faceAngle = float.Parse(_faceAngleInput.text);
            float attackAngle = float.Parse(_attackAngleInput.text);
            float dynamicLoft = float.Parse(_dynamicLoftInput.text);
        
            // OnShotData must come first, because it creates the shot that OnClubData fills in and
            // sends.
            OnShotData(speed, angle, dir, srate, saxis, sback, sside);
            OnClubData(clubPath, faceAngle, attackAngle, dynamicLoft);
        }
        catch
        {
            UpdateConsoleLog("- Invalid value on shot or club data input field");
        }
    }

    public void OnReadyButtonClick()
    {
        OnReadyData(true, true);
    }

    public void OnNotReadyButtonClick()
    {
        OnReadyData(true, false);
    }

    public void OnDeviceConnectedButtonClick()
    {
        OnBluetoothConnected();
    }

    public void OnDeviceDisconnectedButtonClick()
    {
        OnBluetoothDisconnected();
    }

    private void UpdateConsoleLog(string message)
    {
        _log.AppendLine(message);
        // The whole accumulated log is rewritten on each call, so the text keeps growing until the
        // Clear button empties it.
        _console.text = _log.ToString();
    }
}
