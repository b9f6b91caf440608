/// <summary>
/// Callbacks for player info, ready and round-end signals, TCP connection state and coded
/// responses.
/// </summary>
public interface IAwsomeGolfMessageHandler
{
    void OnPlayerInfoMessage();
    void OnReadySignal();
    void OnRoundEndedSignal();
    void OnTCPCOnnectionStateChanged(bool isConnected);
    void OnResponseMessage(int code, string message);
}
