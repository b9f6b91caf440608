public class AwsomeGolfConnector : VirtualSimualtorConnector
{
    public readonly string k_host = "127.0.0.1";
    /// <summary>
    /// Fixed loopback endpoint. AwsomeGolfTests listen on this same port.
    /// </summary>
    public readonly int k_port = 9211;

    public void ConnectToAwsomeGolf()
    {
        Connect(k_host, k_port);
    }
}
