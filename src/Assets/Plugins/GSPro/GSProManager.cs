/*
 * Connects a Bluetooth launch monitor to a GSPro TCP connection and drives the small window that
 * controls both. The two connectors call back into this component through the handler interfaces.
 * Device readiness, ball and club data are copied into one shared m_ShotData and sent to GSPro.
 * GSPro's player info and round signals are turned into club settings and detection start/stop
 * commands for the device. Awake must run before any callback, since it registers the handlers and
 * builds m_ShotData; Start then tries the GSPro connection once.
 */
using Velsalio.Models;
using Velsalio.Services;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GSProManager : MonoBehaviour, IGSProMessageHandler, IDorvoRixBLEMessageHandler
{
	[Header("Scan Button")]
	[SerializeField]
	private Button scanButton;
	[SerializeField]
	private TMP_Text scanButtonText;

	[Space]
	[Header("Bluetooth List Dropdown")]
	[SerializeField]
	private TMP_Dropdown dropdown;

	[Space]
	[Header("Bluetooth Connect Button")]
	[SerializeField]
	private Button bleConnectButton;
	[SerializeField]
	private TMP_Text bleConnectButtonText;

	[Space]
	[Header("Bluetooth Connection State Circle")]
	[SerializeField]
	private Image bleCircle;

	[Space]
	[Header("GSPro Connect Button")]
	[SerializeField]
	private Button gsproConnectButton;
	[SerializeField]
	private TMP_Text gsproConnectButtonText;

	[Space]
	[Header("GSPro Connection State Circle")]
	[SerializeField]
	private Image gsproCircle;

	[Space]
	[Header("Console log")]
	[SerializeField]
	private TMP_Text consolText;

	[Space]
	[Header("Audio")]
	[SerializeField]
	private AudioPlayer audioPlayer;

	[Space]
	[SerializeField]
	private GSProConnector m_GSProConnector;

	[SerializeField]
	private DRANOFENConnector m_DRANOFENConnector;

	/// <summary>
	/// One message object is reused for every send, so each handler only sets the fields it changes
	/// and leaves the others as the last handler left them.
	/// </summary>
	private GSPro.ShotData m_ShotData;
	/// <summary>
	/// Pre-incremented in OnShotData, so the first shot sent is numbered 101.
	/// </summary>
	private int m_ShotNumber = 100;
	/// <summary>
	/// Makes the ready sound play once for each stretch in which the device reports ready. It is
	/// cleared by a not-ready report or a sent shot, and set by GSPro's ball-data acknowledgement.
	/// </summary>
	private bool m_HasPlayedReadyEffect = false;

	/// <summary>
	/// Starts true so player info is handled before any ready signal; OnRoundEndedSignal clears it
	/// and OnReadySignal sets it again.
	/// </summary>
	private bool m_IsRounding = true;
	private StringBuilder m_Log = new StringBuilder();

	// Club round spec
	private int m_Handed = -1;
	private int m_ClubNum = -1;
	private int m_RealSel = -1;
	/// <summary>
	/// Converts ball speed in m/s to mph, e.g. 10 m/s becomes 22.37 mph.
	/// </summary>
	private readonly float k_ms2mph = 2.23694f;

	private Coroutine bleScanTimeCouroutine = null;

	/// <summary>
	/// Keys are the club strings GSPro sends in player info; several keys share identical settings,
	/// so the device sees no change when switching between them. Clubs not listed are ignored.
	/// </summary>
	private readonly Dictionary<string, ClubInfo> m_ClubDic = new Dictionary<string, ClubInfo>()
	{
		{ "DR", new ClubInfo(ClubInfo.ClubType.driver, 4, 2, 2) },
		{ "W2", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "W3", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "W4", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "W5", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "W6", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "W7", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "H2", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "H3", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "H4", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "H5", new ClubInfo(ClubInfo.ClubType.wood3, 5, 1, 3) },
		{ "H6", new ClubInfo(ClubInfo.ClubType.wood5, 5, 1, 5) },
		{ "H7", new ClubInfo(ClubInfo.ClubType.iron4, 6, 0, 4) },
		{ "I2", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
		{ "I3", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
		{ "I4", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
		{ "I5", new ClubInfo(ClubInfo.ClubType.iron5, 6, 0, 5) },
		{ "I6", new ClubInfo(ClubInfo.ClubType.iron6, 6, 0, 6) },
		{ "I7", new ClubInfo(ClubInfo.ClubType.iron7, 6, 0, 7) },
		{ "I8", new ClubInfo(ClubInfo.ClubType.iron8, 6, 0, 8) },
		{ "I9", new ClubInfo(ClubInfo.ClubType.iron9, 6, 0, 9) },
		{ "PW", new ClubInfo(ClubInfo.ClubType.P_Wedge, 6, 0, 10) },
		{ "GW", new ClubInfo(ClubInfo.ClubType.A_Wedge, 6, 0, 11) },
		{ "SW", new ClubInfo(ClubInfo.ClubType.S_Wedge, 6, 0, 12) },
		{ "LW", new ClubInfo(ClubInfo.ClubType.S_Wedge, 6, 0, 12) },
		{ "PT", new ClubInfo(ClubInfo.ClubType.putter, 7, 3, 1) },
	};

    /// <summary>
    /// Both connectors must be assigned. Only the handler calls are null-guarded; reading the GSPro
    /// constants right after would still fail without a GSPro connector.
    /// </summary>
    private void Awake()
	{
		Screen.SetResolution(450, 580, false);
		if(m_GSProConnector != null)
		{
			m_GSProConnector.AddHandler(this);
		}

		if(m_DRANOFENConnector != null)
		{
			m_DRANOFENConnector.Init();
			m_DRANOFENConnector.AddHandler(this);
		}

		m_ShotData = new GSPro.ShotData();
		m_ShotData.DeviceID = m_GSProConnector.k_DeviceID;
		m_ShotData.Units = m_GSProConnector.k_Units;
		m_ShotData.APIversion = m_GSProConnector.k_APIversion;
		m_ShotData.ShotNumber = m_ShotNumber;
		m_ShotData.BallData = new GSPro.BalllData();
		m_ShotData.ClubData = new GSPro.ClubData();
		m_ShotData.ShotDataOptions = new GSPro.ShotDataOptions();

		scanButton.onClick.AddListener(BTScanButton_Click);
		bleConnectButton.onClick.AddListener(BTConnectButton_Click);
		gsproConnectButton.onClick.AddListener(GSProConnectButton_Click);
	}

	private void Start()
    {
		GSProConnectButton_Click();
	}

	private void OnDestroy()
	{
		if(m_GSProConnector != null && this != null)
		{
            m_GSProConnector.RemoveHandler(this);
		}

		if(m_DRANOFENConnector != null && this != null)
		{
			m_DRANOFENConnector.RemoveHandler(this);

			m_DRANOFENConnector.Disconnect();
		}
    }

	#region IDorvoRixBLEMessageHandler
	/// <summary>
	/// Whichever link comes up second sends a zero shot; OnTCPCOnnectionStateChanged does the same
	/// from the GSPro side. This consumes a shot number.
	/// </summary>
	public void OnBluetoothConnected()
	{
		UpdateBTCircleColor(true);

		UpdateBTConnectButtonState(true);

		UpdateConsoleLog("Connected bluetooth");

		if(m_GSProConnector.IsConnected)
		{
			OnShotData(0, 0, 0, 0, 0, 0, 0);
		}
	}

	public void OnBluetoothDisconnected()
	{
		UpdateBTCircleColor(false);
		
		UpdateBTConnectButtonState(false);

		UpdateConsoleLog("Disconnected bluetooth");
	}

	/// <summary>
	/// Any scan result stops the 10-second timeout, so the automatic stop and hint message no
	/// longer fire.
	/// </summary>
	public void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
	{
		UpdateBTItmeDropdown(name);

        if(bleScanTimeCouroutine != null)
        {
			StopCoroutine(bleScanTimeCouroutine);
        }
    }

	/// <summary>
	/// The device keeps reporting its state, and each report is forwarded to GSPro as a heartbeat
	/// carrying the ready and ball-detected flags.
	/// </summary>
	public void OnReadyData(bool hasFind, bool isReady)
	{
        if(isReady && !m_HasPlayedReadyEffect)
		{
			m_HasPlayedReadyEffect = true;

			audioPlayer.Play();
		}

		if(!isReady)
		{
			m_HasPlayedReadyEffect = false;
		}

		if(m_ShotData.ShotDataOptions != null)
		{
			m_ShotData.ShotDataOptions.ContainsBallData = false;
			m_ShotData.ShotDataOptions.ContainsClubData = false;
			m_ShotData.ShotDataOptions.LaunchMonitorIsReady = isReady;
			m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = hasFind;
			m_ShotData.ShotDataOptions.IsHeartBeat = true;
		}

		m_GSProConnector.SendMessage(m_ShotData);
	}

	/// <summary>
	/// sback and sside are only logged. Spin axis is sign-flipped before sending, e.g. a device
	/// axis of 5 goes out as -5.
	/// </summary>
	public void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside)
	{
		m_ShotData.ShotNumber = ++m_ShotNumber;

		if(m_ShotData.BallData != null)
		{
			m_ShotData.BallData.Speed = speed * k_ms2mph;
			m_ShotData.BallData.VLA = angle;
			m_ShotData.BallData.HLA = dir;
			m_ShotData.BallData.TotalSpin = srate;
			// LaunchMonitorIsReady and LaunchMonitorBallDetected are not set here, so they keep
			// the value from the last ready or club report.
			m_ShotData.BallData.SpinAxis = -saxis;
		}
		
		if(m_ShotData.ShotDataOptions != null)
		{
			m_ShotData.ShotDataOptions.ContainsBallData = true;
			m_ShotData.ShotDataOptions.ContainsClubData = false;
			m_ShotData.ShotDataOptions.IsHeartBeat = true;
		}

		Debug.Log($"OnShotData[{m_ShotData.ShotNumber}]::{speed}, {angle}, {dir}, {srate}, {saxis}, {sback}, {sside}");

		m_GSProConnector.SendMessage(m_ShotData);

		m_HasPlayedReadyEffect = false;
	}

	public void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft)
	{
		if(m_ShotData.ClubData != null)
		{
			m_ShotData.ClubData.Path = path;
			m_ShotData.ClubData.FaceToTarget = faceAngle;
			m_ShotData.ClubData.AngleOfAttack = attackAngle;
			m_ShotData.ClubData.Loft = dynamicLoft;
		}

		if(m_ShotData.ShotDataOptions != null)
		{
			m_ShotData.ShotDataOptions.ContainsBallData = false;
			m_ShotData.ShotDataOptions.ContainsClubData = true;
			m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
			m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
			m_ShotData.ShotDataOptions.IsHeartBeat = true;
		}

		Debug.Log($"OnClubData::{path}, {faceAngle}, {attackAngle}, {dynamicLoft}");

		m_GSProConnector.SendMessage(m_ShotData);
	}
	#endregion

	#region IGSProMessageHandler
	/// <summary>
	/// Ignores player info that arrives outside a round or has no club or a zero distance. Any hand
	/// other than "LH" counts as right-handed (0). SetClub is only sent when hand, number or
	/// selection differ from the last one sent.
	/// </summary>
	public void OnPlayerInfoMessage(GSPro.Player player)
    {
		if(!m_IsRounding) return;

        Debug.Log($"OnPlayerInfoMessage:: {player.Handed}, {player.Club}, {player.DistanceToTarget}, {player.Surface}");

		int handed = player.Handed == "LH" ? 1 : 0;
		if(player.Club == null || player.DistanceToTarget == 0) return;

		if(m_ClubDic.TryGetValue(player.Club, out ClubInfo clubInfo))
        {
			if(!(m_Handed == handed && m_ClubNum == clubInfo.num && m_RealSel == clubInfo.realSel))
            {
				m_DRANOFENConnector.SetClub(handed, clubInfo.realSel, clubInfo.num);
				m_Handed = handed;
				m_ClubNum = clubInfo.num;
				m_RealSel = clubInfo.realSel;
			}
		}
	}

	/// <summary>
	/// Detection starts one second later on a thread-pool task. IsDetecting is checked only when
	/// the signal arrives.
	/// </summary>
	public void OnReadySignal()
	{
		Debug.Log("OnReadySignal");

		m_IsRounding = true;

		// GSPro에서 측정을 시작하라는 신호를 받은 경우 DRANOFENDevice 측정을 시작 한다.
		if(!m_DRANOFENConnector.IsDetecting)
        {
			Task.Run(async () =>
			{
				await Task.Delay(1000);
				
				// DRANOFENDevice측정 명령을 SQGdevice로 보낸다.
				m_DRANOFENConnector.Detect(1);
			});
        }
    }

	public void OnRoundEndedSignal()
	{
		Debug.Log("OnRoundEndedSignal");

		m_IsRounding = false;

		// 라운드 종료
		if(m_DRANOFENConnector.IsDetecting)
        {
			// DRANOFENDevice측정을 종료하는 명령을 SQGdevice로 보낸다.
			m_DRANOFENConnector.Detect(0);
        }
	}

	/// <summary>
	/// The GSPro button is turned off while connected, so a second connect can't be started until a
	/// disconnect turns it back on.
	/// </summary>
	public void OnTCPCOnnectionStateChanged(bool isConnected)
	{
		UpdateGSProCircleColor(isConnected);

		if(isConnected)
		{
			UpdateConsoleLog("Connected GSPro");
			gsproConnectButton.enabled = false;

			if(m_DRANOFENConnector.IsConnected)
			{
				OnShotData(0, 0, 0, 0, 0, 0, 0);
			}
		}
		else
		{
			UpdateConsoleLog("Disconnected from GSPro");
			gsproConnectButton.enabled = true;
		}
	}

	/// <summary>
	/// The exact acknowledgement text with code 200 suppresses the ready sound until the device
	/// next reports not ready.
	/// </summary>
	public void OnResponseMessage(int code, string message)
    {
        Debug.Log("OnResponseMessage::" + code + ", " + message);

		if(message.Equals("Ball Data received") && code == 200)
        {
			m_HasPlayedReadyEffect = true;
        }
    }
    #endregion

    #region Bluetooth Connect Button 
    /// <summary>
    /// Toggles scanning. Starting also arms a 10-second timeout that stops the scan if it found
    /// nothing.
    /// </summary>
    private void BTScanButton_Click()
	{
		if(m_DRANOFENConnector.IsScanning) 
		{
			m_DRANOFENConnector.StopScan();
			UpdateConsoleLog("Stop scan ...");
			UpdateBTScanButtonState(false);

            if(bleScanTimeCouroutine != null)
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
	/// Uses real time, so the 10 seconds are not affected by time scale.
	/// </summary>
	IEnumerator CheckBleConnectTimeOutCoroutine()
	{
        yield return new WaitForSecondsRealtime(10);

        if(dropdown.options.Count == 0)
		{
			UpdateConsoleLog("Make sure Bluetooth is available and the launch monitor is powered on.");
			
			// Calling the click handler while still scanning takes its stop branch, which also
			// resets the button label.
			BTScanButton_Click();
		}
	}

	/// <summary>
	/// Disconnects if connected; otherwise stops any scan and connects to the device named in the
	/// dropdown caption. Disconnect and Connect run on thread-pool tasks so the UI thread isn't
	/// blocked. Detection is stopped before disconnecting.
	/// </summary>
	private void BTConnectButton_Click()
	{
		if(m_DRANOFENConnector.IsConnected)
		{
			if(m_DRANOFENConnector.IsDetecting)
            {
				m_DRANOFENConnector.Detect(0);
			}

			Task.Run(() => 
			{
				m_DRANOFENConnector.Disconnect();
			});
		}
		else
		{
			if(m_DRANOFENConnector.IsScanning)
			{
				m_DRANOFENConnector.StopScan();
				UpdateConsoleLog("Stop scan ...");
				scanButtonText.text = "Scan";
			}

			string name = dropdown.captionText.text;

            if(!string.IsNullOrEmpty(name))
            {
                Task.Run(() =>
                {
                    m_DRANOFENConnector.Connect(name);
                });

                // Turned back on by UpdateBTConnectButtonState when the connect or disconnect
                // callback arrives.
                bleConnectButton.enabled = false;
            }
        }
	}
	#endregion

    #region GSPro Connect Button
    private void GSProConnectButton_Click()
	{
		if(m_GSProConnector == null) return;

		if(!m_GSProConnector.IsConnected)
		{
			m_GSProConnector.ConnectToGSPro();
		}
	}
	#endregion

	#region UI
	/// <summary>
	/// m_Log holds every message since start, and the whole text is rewritten on each call.
	/// </summary>
	private void UpdateConsoleLog(string message)
	{
		m_Log.AppendLine(message);
		consolText.text = m_Log.ToString();
	}

	/// <summary>
	/// Names are matched by exact text, so a device seen again during the scan is added only once.
	/// </summary>
	private void UpdateBTItmeDropdown(string name)
	{
		bool isConatined = false;
		for(int i=0; i<dropdown.options.Count; i++)
		{
			if(dropdown.options[i].text.Equals(name))
			{
				isConatined = true;
				break;
			}
		}

		if(isConatined) return;

		dropdown.options.Add(new TMP_Dropdown.OptionData(name));

		// The caption is set for the first entry because BTConnectButton_Click reads the caption
		// text to choose the device.
		if(dropdown.options.Count == 1)
		{
			dropdown.captionText.text = dropdown.options[0].text;
		}

		UpdateConsoleLog($"Scanned {name} ...");
	}

	private void UpdateBTCircleColor(bool isConnected)
	{
		bleCircle.color = isConnected ? Color.green : Color.red;
	}

	private void UpdateBTScanButtonState(bool isScanning)
	{
		scanButtonText.text = isScanning ? "Stop" : "Scan";
		scanButton.enabled = true;
	}

	private void UpdateBTConnectButtonState(bool isConnected)
	{
		bleConnectButtonText.text = isConnected ? "Disconnect" : "Connect";
		bleConnectButton.enabled = true;
	}

	private void UpdateGSProCircleColor(bool isConnected)
	{
		gsproCircle.color = isConnected ? Color.green : Color.red;
	}
	#endregion
}
