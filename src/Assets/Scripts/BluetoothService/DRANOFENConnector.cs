/*
 * Drives a Bluetooth device that reports golf shots through the static DorvoRixBluetooth calls.
 * Init registers the callbacks, StartScan and Connect find and open the device, and once connected
 * a background loop polls status every three seconds. Commands are built in reused 8-byte buffers,
 * cloned into a shared queue by SendCommand, and written one per 0.033 s tick by the
 * HandleMessageQueue coroutine behind a 0x11 prefix. Incoming hex notifications are decoded in
 * OnCharacteristicValueChanged, where detect-state reports drive readiness, shot and club
 * callbacks to every registered IDorvoRixBLEMessageHandler. Detection starts with Detect(1) and is
 * rearmed by SetClub when idle, and a completed shot triggers a club-data request.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Velsalio.Services
{
    public class DRANOFENConnector : MonoBehaviour
    {
        /// <summary>
        /// Characteristic id that every queued command is written to; its character length is
        /// passed along with it.
        /// </summary>
        private readonly string k_WriteUUID = "86602101-6b7e-439a-bdd1-489a3213e9bb";

        /// <summary>
        /// Reused command buffers, one per command type, where byte 0 is the opcode and byte 1 a
        /// rolling sequence id; reuse is possible because SendCommand queues a clone.
        /// </summary>
        private byte[] _cmd_msg_detect = new byte[8];
        private byte[] _cmd_msg_club = new byte[8];
        private byte[] _cmd_msg_status = new byte[8];
        private byte[] _cmd_msg_getclub = new byte[8];

        /// <summary>
        /// Outgoing frame: byte 0 is fixed at 0x11 and bytes 1 to 8 hold the dequeued 8-byte
        /// command.
        /// </summary>
        private byte[] _tx_cmd = new byte[9];

        /// <summary>
        /// Values match the integer states passed to OnConnectionStateChanged; only DISCONNECTED
        /// and CONNECTED are acted on.
        /// </summary>
        public enum ConnectionStatus
        {
            DISCONNECTED = 0,
            CONNECTING = 1,
            CONNECTED = 2,
            DISCONNECTING = 3
        }

        private List<IDorvoRixBLEMessageHandler> m_Handlers;

        /// <summary>
        /// True only after _open returned 0; while false, StartScan calls Init again, and Connect
        /// and StopScan do nothing.
        /// </summary>
        private bool m_bInitialized;

        private bool m_bIsScanning;
        public bool IsScanning => m_bIsScanning;

        private bool m_bIsConnected;
        public bool IsConnected => m_bIsConnected;

        /// <summary>
        /// Set by Detect (true only for mode 1) and cleared when a shot completes;
        /// DetectCheckCoroutine and the idle-report handler read it to decide whether to resend
        /// Detect(1).
        /// </summary>
        private bool m_bIsDetecting;
        public bool IsDetecting => m_bIsDetecting;

        /// <summary>
        /// Once-per-cycle guards: m_bSendClubData blocks repeat club reports until GetClubData
        /// clears it, and m_bSendShotData blocks repeat shot reports until a detect-started report
        /// clears it.
        /// </summary>
        private bool m_bSendClubData;
        private bool m_bSendShotData;

        /// <summary>
        /// _tx_id feeds the sequence byte of each command; _unmatchedStateCount counts consecutive
        /// idle reports seen while detection is expected.
        /// </summary>
        private int _tx_id;
        private int _unmatchedStateCount;

        /// <summary>
        /// Last raw hex notification; an identical next notification is ignored entirely.
        /// </summary>
        private string _previousMessage = string.Empty;

        /// <summary>
        /// Static, so all instances share one outbound queue; it is concurrent so the status loop
        /// on a pool thread can enqueue while the coroutine dequeues.
        /// </summary>
        private static ConcurrentQueue<byte[]> m_Queue = new ConcurrentQueue<byte[]>();

        /// <summary>
        /// One 0.033 s wait reused by the write loop, which paces writes to about 30 commands per
        /// second.
        /// </summary>
        private static WaitForSeconds m_WaitForSeconds = new WaitForSeconds(0.033f);

        private Coroutine m_DetectCheckCoroutine;

        /// <summary>
        /// Delegates are held in fields so they stay referenced for as long as they are registered
        /// with DorvoRixBluetooth.
        /// </summary>
        private DorvoRixBluetooth.ScanResultHandler m_ScanResultHandler;
        private DorvoRixBluetooth.ConnectionStateChangedHandler m_ConnectionStateChangedHandler;
        private DorvoRixBluetooth.CharacteristicValueChangedHandler m_CharacteristicValueChangedHandler;

        /// <summary>
        /// Opens the Bluetooth layer and registers the three callbacks. The callbacks are
        /// registered even when _open fails, and any exception is logged rather than thrown.
        /// </summary>
        public void Init()
        {
            try
            {
                m_bInitialized = DorvoRixBluetooth._open() == 0;

                m_ScanResultHandler = OnScanResult;
                m_ConnectionStateChangedHandler = OnConnectionStateChanged;
                m_CharacteristicValueChangedHandler = OnCharacteristicValueChanged;
                DorvoRixBluetooth._setScanResultHandler(m_ScanResultHandler);
                DorvoRixBluetooth._setConnectionStateChangedHandler(m_ConnectionStateChangedHandler);
                DorvoRixBluetooth._setCharacteristicValueChangedHandler(m_CharacteristicValueChangedHandler);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Unity calls this when the component is disabled. Clearing m_bInitialized makes the next
        /// StartScan run Init again, and clearing m_bIsConnected ends the status polling loop.
        /// </summary>
        private void OnDisable()
        {
            try
            {
                DorvoRixBluetooth._setScanResultHandler(null);
                DorvoRixBluetooth._setConnectionStateChangedHandler(null);
                DorvoRixBluetooth._setCharacteristicValueChangedHandler(null);

                DorvoRixBluetooth._close();
                m_bInitialized = false;
                m_bIsConnected = false;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Starts the writer loop; commands queued earlier wait until it runs.
        /// </summary>
        void Start()
        {
            this.StartCoroutine(HandleMessageQueue());
        }

        /// <summary>
        /// Dequeues at most one command per tick and prefixes it with 0x11; a write that throws is
        /// logged, and that command is not retried.
        /// </summary>
        private IEnumerator HandleMessageQueue()
        {
            while (true)
            {
                if (m_Queue.TryDequeue(out var data))
                {
                    _tx_cmd[0] = 0x11;
                    Array.Copy(data, 0, _tx_cmd, 1, data.Length);

                    try
                    {
                        DorvoRixBluetooth._write(k_WriteUUID, k_WriteUUID.Length, _tx_cmd, _tx_cmd.Length);

                        Debug.Log("DRANOFENWrite:: " + BitConverter.ToString(_tx_cmd));
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }

                yield return m_WaitForSeconds;
            }
        }

        /// <summary>
        /// The list is created on first use; the same handler can be added twice and is then called
        /// twice.
        /// </summary>
        public void AddHandler(IDorvoRixBLEMessageHandler handler)
        {
            if (m_Handlers == null)
            {
                m_Handlers = new List<IDorvoRixBLEMessageHandler>();
            }

            m_Handlers.Add(handler);
        }

        public void RemoveHandler(IDorvoRixBLEMessageHandler handler)
        {
            if (m_Handlers != null && m_Handlers.Contains(handler))
            {
                m_Handlers.Remove(handler);
            }
        }

        /// <summary>
        /// Initializes on demand and ignores the call while a scan is already running;
        /// m_bIsScanning is set only if _startScan does not throw.
        /// </summary>
        public void StartScan()
        {
            if (!m_bInitialized)
            {
                Init();
            }

            if (m_bIsScanning)
            {
                return;
            }

            try
            {
                DorvoRixBluetooth._startScan(true);

                m_bIsScanning = true;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        public void StopScan()
        {
            if (!m_bInitialized)
            {
                return;
            }

            try
            {
                DorvoRixBluetooth._stopScan();
                m_bIsScanning = false;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Needs a prior Init and stops any active scan first; m_bIsConnected only changes later,
        /// when the CONNECTED callback arrives.
        /// </summary>
        public void Connect(string name)
        {
            if (!m_bInitialized)
            {
                return;
            }

            if (m_bIsScanning)
            {
                try
                {
                    DorvoRixBluetooth._stopScan();
                    m_bIsScanning = false;
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }

            try
            {
                DorvoRixBluetooth._connect(name, name.Length);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Only acts while connected; the flag is cleared by the later DISCONNECTED callback, not
        /// here.
        /// </summary>
        public void Disconnect()
        {
            if (!m_bIsConnected)
            {
                return;
            }

            try
            {
                DorvoRixBluetooth._disconnect();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Byte 2 carries the mode. Mode 1 marks detection active; any other mode clears it, and
        /// mode 0 also cancels a pending detect check.
        /// </summary>
        public void Detect(int mode)
        {
            _cmd_msg_detect[0] = 0x81;
            // Increment minus one yields the value before the increment, so ids run 0, 1, 2 and
            // wrap through the 0xff mask: the 257th command gets 0 again.
            _cmd_msg_detect[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);
            _cmd_msg_detect[2] = (byte)mode;

            m_bIsDetecting = mode == 1;

            SendCommand(_cmd_msg_detect);

            if (mode == 0 && m_DetectCheckCoroutine != null)
            {
                this.StopCoroutine(m_DetectCheckCoroutine);
                m_DetectCheckCoroutine = null;
            }
        }

        /// <summary>
        /// Two-pass read: the first call reports the length, then a buffer one byte larger is
        /// filled and terminated with 0. When the first result is not positive it is returned
        /// directly and no buffer is allocated.
        /// </summary>
        public int Read(string uuid, out byte[] data)
        {
            data = null;

            var size = 0;

            var bytes_read = DorvoRixBluetooth._read(uuid, uuid.Length, ref data, ref size);

            Debug.Log(string.Format("{0}, {1}", bytes_read, size));

            if (bytes_read > 0)
            {
                size = bytes_read;
                data = new byte[size + 1];
                bytes_read = DorvoRixBluetooth._read(uuid, uuid.Length, ref data, ref size);
                // The terminator sits just past the data: a second read of 5 bytes writes index 5
                // of the 6-byte array.
                data[bytes_read] = 0;

                Debug.Log(data);
            }

            return bytes_read;
        }

        /// <summary>
        /// Reads a fixed characteristic, copies exactly the bytes read (dropping the terminator)
        /// and decodes them with the platform default encoding; returns empty when nothing was
        /// read.
        /// </summary>
        public string GetDeviceUuid()
        {
            var size = Read("86602001-6b7e-439a-bdd1-489a3213e9bb", out var bytes);

            if (size > 0)
            {
                byte[] uuid = new byte[size];

                Array.Copy(bytes, uuid, size);

                return System.Text.Encoding.Default.GetString(uuid);
            }

            return string.Empty;
        }

        /// <summary>
        /// Byte 2 holds the club number, byte 3 the selection and byte 4 the handedness, each cast
        /// to byte so only the low 8 bits are sent. Afterwards one detect check is scheduled unless
        /// one is already pending.
        /// </summary>
        public void SetClub(int handed, int club_sel, int club_num)
        {
            _cmd_msg_club[0] = 0x82;
            _cmd_msg_club[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);
            _cmd_msg_club[2] = (byte)club_num;
            _cmd_msg_club[3] = (byte)club_sel;
            _cmd_msg_club[4] = (byte)handed;

            SendCommand(_cmd_msg_club);

            if (m_DetectCheckCoroutine == null)
            {
                m_DetectCheckCoroutine = this.StartCoroutine(DetectCheckCoroutine());
            }
        }

        /// <summary>
        /// After 1.5 s, sends Detect(1) if detection was not started in the meantime, then clears
        /// its handle so a later SetClub can schedule another check.
        /// </summary>
        private IEnumerator DetectCheckCoroutine()
        {
            yield return new WaitForSeconds(1.5f);

            if (!m_bIsDetecting)
            {
                Detect(1);
            }

            m_DetectCheckCoroutine = null;
        }

        /// <summary>
        /// Clears the club-data guard before requesting, so the next 0x07 report reaches the
        /// handlers.
        /// </summary>
        private void GetClubData()
        {
            m_bSendClubData = false;

            _cmd_msg_getclub[0] = 0x87;
            _cmd_msg_getclub[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);

            SendCommand(_cmd_msg_getclub);
        }

        /// <summary>
        /// Queues a copy, so later edits to the reused command buffer cannot alter a command
        /// already queued.
        /// </summary>
        private void SendCommand(byte[] cmd)
        {
            m_Queue.Enqueue((byte[])cmd.Clone());
        }

        /// <summary>
        /// Forwards each scan result unchanged to every handler, in order of registration.
        /// </summary>
        private void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi)
        {
            if (m_Handlers != null)
            {
                for (var i = 0; i < m_Handlers.Count; i++)
                {
                    m_Handlers[i].OnScanResult(addr, addrLength, name, nameLength, rssi);
                }
            }
        }

        /// <summary>
        /// CONNECTING and DISCONNECTING fall through the switch with no effect.
        /// </summary>
        private void OnConnectionStateChanged(int state)
        {
            switch (state)
            {
                case (int)ConnectionStatus.DISCONNECTED:

                    m_bIsConnected = false;

                    if (m_Handlers != null)
                    {
                        for (var i = 0; i < m_Handlers.Count; i++)
                        {
                            m_Handlers[i].OnBluetoothDisconnected();
                        }
                    }

                    break;
                case (int)ConnectionStatus.CONNECTED:

                    // Handlers are notified on every CONNECTED report, repeats included.
                    if (m_Handlers != null)
                    {
                        for (var i = 0; i < m_Handlers.Count; i++)
                        {
                            m_Handlers[i].OnBluetoothConnected();
                        }
                    }

                    // Service discovery runs on a pool thread and is not awaited.
                    Task.Run(() => { DorvoRixBluetooth._discoverServices(); });

                    // Only the transition from disconnected starts the polling loop, so a repeated
                    // CONNECTED report does not start a second one.
                    if (!m_bIsConnected)
                    {
                        m_bIsConnected = true;

                        // Status Check 주기적 송신
                        Task.Run(async () =>
                        {
                            // Checked before each 3000 ms wait; the loop ends at the first check
                            // after DISCONNECTED or OnDisable clears the flag.
                            while (m_bIsConnected)
                            {
                                await Task.Delay(3000);

                                // Status command 0x83 with the next sequence id; sharing
                                // _cmd_msg_status works because SendCommand queues a clone.
                                _cmd_msg_status[0] = 0x83;
                                _cmd_msg_status[1] = (byte)((Interlocked.Increment(ref _tx_id) - 1) & 0xff);

                                SendCommand(_cmd_msg_status);
                            }
                        });
                    }

                    break;
            }
        }

        /// <summary>
        /// Notifications arrive as hex text. An exact repeat of the previous text is dropped before
        /// parsing, whatever its characteristic.
        /// </summary>
        private void OnCharacteristicValueChanged(string uuid, int uuidLength, string value, int valueLength)
        {
            if (!value.Equals(_previousMessage))
            {
                _previousMessage = value;
                Debug.Log("OnCharacteristicValueChanged:: " + value);
                var bytes = HexStringToByteArray(value);

                // Only the notify characteristic is parsed, with or without braces and in any
                // letter case.
                if (String.Equals(uuid, "86602102-6b7e-439a-bdd1-489a3213e9bb", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(uuid, "{86602102-6b7e-439a-bdd1-489a3213e9bb}", StringComparison.OrdinalIgnoreCase))
                {
                    // An empty hex string yields no bytes and is ignored.
                    if (bytes.Length != 0)
                    {
                        // bytes[0] is the message type; tempByte holds the payload, whose byte 0
                        // is the detect state.
                        byte[] tempByte = new byte[bytes.Length - 1];
                        Buffer.BlockCopy(bytes, 1, tempByte, 0, bytes.Length - 1);

                        switch (bytes[0])
                        {
                            // Detect responses and periodic detect status share one payload
                            // layout.
                            case 0x11: // DETECT RESPONSE
                            case 0x71: // DETECT STATUS

                                if (tempByte[0] == 0x01) // DETECT RESPONSE(STARTED)
                                {
                                    bool hasClubhead = false;
                                    bool isReady = false;
                                    // 0x64 in payload byte 2 is reported as not ready and no
                                    // clubhead; otherwise payload bytes 2 and 3 each count only
                                    // when equal to 1.
                                    if (tempByte[2] != 0x64) // If not waiting
                                    {
                                        hasClubhead = tempByte[2] == 0x01;
                                        isReady = tempByte[3] == 0x01;
                                    }

                                    if (m_Handlers != null)
                                    {
                                        for (var i = 0; i < m_Handlers.Count; i++)
                                        {
                                            m_Handlers[i].OnReadyData(isReady, hasClubhead);
                                        }
                                    }

                                    // A new detection cycle rearms shot reporting.
                                    m_bSendShotData = false;
                                }
                                else if (tempByte[0] == 0x02) // DETECT COMPLETED
                                {
                                    // Only the first completed report per cycle is delivered. The
                                    // guard is set before parsing, so even a report that fails to
                                    // parse blocks its repeats.
                                    if (m_bSendShotData)
                                    {
                                        return;
                                    }
                                    
                                    m_bSendShotData = true;

                                    Debug.Log("\n-------------------------------------------------------------------------------------------------");

                                    try
                                    {
                                        // Each value is a 16-bit integer read in the platform byte
                                        // order, and short.MinValue marks no data and becomes 0.
                                        // Example: payload bytes 2 and 3 of 0x10 and 0x27 on a
                                        // little-endian platform give 10000, so ball speed is
                                        // 100.00.
                                        var tmp = BitConverter.ToInt16(tempByte, 2);
                                        float ball_speed = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // ball speed m/s

                                        tmp = BitConverter.ToInt16(tempByte, 4);
                                        float ball_angle = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // ball angle degree

                                        tmp = BitConverter.ToInt16(tempByte, 6);
                                        float ball_dir = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // ball y axis degree

                                        tmp = BitConverter.ToInt16(tempByte, 8);
                                        // Spin rate and the values at offsets 12 and 14 are used
                                        // as whole numbers, without the /100 scaling.
                                        float ball_spin = (tmp == short.MinValue) ? 0.0f : tmp; // ball spin rate rpm

                                        tmp = BitConverter.ToInt16(tempByte, 10);
                                        float axis_spin_angle = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // spin axis degree

                                        tmp = BitConverter.ToInt16(tempByte, 12);
                                        float back_spin_angle = (tmp == short.MinValue) ? 0.0f : tmp; // back spin degree

                                        tmp = BitConverter.ToInt16(tempByte, 14);
                                        float side_spin_angle = (tmp == short.MinValue) ? 0.0f : tmp; // side spin degree

                                        if (m_Handlers != null)
                                        {
                                            for (var i = 0; i < m_Handlers.Count; i++)
                                            {
                                                m_Handlers[i].OnShotData(ball_speed, ball_angle, ball_dir, ball_spin, axis_spin_angle, back_spin_angle, side_spin_angle);
                                            }
                                        }
                                    }
                                    catch (Exception exception)
                                    {
                                        // All seven reads need at least 16 payload bytes. A
                                        // shorter report throws and is logged here, and the club
                                        // request below still goes out.
                                        Debug.Log("OnShotDate parsing error :" + exception);
                                    }

                                    // Requests club data for this shot; clearing m_bIsDetecting
                                    // afterwards lets the next detect check resend Detect(1).
                                    GetClubData();

                                    m_bIsDetecting = false;
                                }
                                else if (tempByte[0] == 0x03) // DETECT IDLE
                                {
                                    // Idle while detection is expected and payload byte 2 is below
                                    // 3: the first such report is only counted, and the second
                                    // resends Detect(1) and resets the count. Any other idle
                                    // report resets the count.
                                    int result = tempByte[2];

                                    if (m_bIsDetecting && result < 3)
                                    {
                                        _unmatchedStateCount++;
                                        if (_unmatchedStateCount > 1)
                                        {
                                            _unmatchedStateCount = 0;

                                            Detect(1);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        _unmatchedStateCount = 0;
                                        return;
                                    }
                                }
                                else if (tempByte[0] == 0x07) // DETECT CHECK_CLUBDATA
                                {
                                    // Club data is delivered once per request; GetClubData clears
                                    // this guard.
                                    if (m_bSendClubData)
                                    {
                                        return;
                                    }
                                        
                                    // Four 16-bit values at payload offsets 2 to 8, each scaled by
                                    // 1/100 with short.MinValue read as 0; for example, a raw -250
                                    // gives -2.50.
                                    var tmp = BitConverter.ToInt16(tempByte, 2);
                                    float swing_path = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // path
                                    tmp = BitConverter.ToInt16(tempByte, 4);
                                    float club_face = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // faceangle
                                    tmp = BitConverter.ToInt16(tempByte, 6);
                                    float attack_angle = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // attackangle
                                    tmp = BitConverter.ToInt16(tempByte, 8);
                                    float dynamic_loft = (tmp == short.MinValue) ? 0.0f : tmp / 100.0f; // effectiveloft
                                    
                                    if (m_Handlers != null)
                                    {
                                        for (var i = 0; i < m_Handlers.Count; i++)
                                        {
                                            m_Handlers[i].OnClubData(swing_path, club_face, attack_angle, dynamic_loft);
                                        }
                                    }

                                    m_bSendClubData = true;
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads pairs of hex digits starting at even indexes, so "0A1B" becomes {0x0A, 0x1B}. An
        /// odd-length string throws from Substring on its last character, and a non-hex pair throws
        /// FormatException.
        /// </summary>
        private byte[] HexStringToByteArray(string s)
        {
            return Enumerable.Range(0, s.Length)
             .Where(x => x % 2 == 0)
             .Select(x => Convert.ToByte(s.Substring(x, 2), 16))
             .ToArray();
        }
    }
}
