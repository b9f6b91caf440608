/*
 * Sends one ball-data shot to GSPro and resends it until an acknowledgement arrives. The
 * constructor registers the object as a GSPro handler and builds the message. Send transmits it,
 * then starts a wait of about 450 ms. If no 200 response cancels the token in that time, it logs
 * and calls Send again. Only the response callback does anything; the other handler methods are
 * empty.
 */
using Velsalio.Services;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public class GSProShotMessage : IGSProMessageHandler
{
    private CancellationTokenSource m_CancellationTokenSource = new CancellationTokenSource();
	private GSPro.ShotData m_ShotData;
	private GSProConnector m_GSProConnector;

	public GSProShotMessage(GSProConnector connector, GSPro.BalllData ballData, int shotNumber)
	{
		m_GSProConnector = connector;
		m_GSProConnector.AddHandler(this);

		m_ShotData = new GSPro.ShotData();

		m_ShotData.DeviceID = connector.k_DeviceID;
		m_ShotData.Units = connector.k_Units;
		m_ShotData.APIversion = connector.k_APIversion;
		m_ShotData.ShotNumber = shotNumber;
		m_ShotData.BallData = ballData;

		m_ShotData.ShotDataOptions = new GSPro.ShotDataOptions();
		m_ShotData.ShotDataOptions.ContainsBallData = true;
		m_ShotData.ShotDataOptions.ContainsClubData = false;
	    m_ShotData.ShotDataOptions.LaunchMonitorIsReady = false;
		m_ShotData.ShotDataOptions.LaunchMonitorBallDetected = false;
		m_ShotData.ShotDataOptions.IsHeartBeat = false;
	}

    public void OnPlayerInfoMessage(GSPro.Player player)
    {
	}

    public void OnReadySignal()
    {
	}

    /// <summary>
    /// Any response with code 200 ends the retries, whichever shot it answers. Cancelling makes the
    /// pending wait throw on its next check.
    /// </summary>
    public void OnResponseMessage(int code, string message)
    {
        if(code == 200)
        {
			m_GSProConnector.RemoveHandler(this);

			m_CancellationTokenSource.Cancel();
		}
	}

    public void OnRoundEndedSignal()
    {
	}

    public void OnTCPCOnnectionStateChanged(bool isConnected)
	{
	}

	/// <summary>
	/// When GSPro isn't connected nothing is sent, but the wait and retry still run, so it keeps
	/// retrying about every 450 ms until a 200 response arrives.
	/// </summary>
	public void Send()
	{
		if(m_GSProConnector != null && m_GSProConnector.IsConnected)
		{
			m_GSProConnector.SendMessage(m_ShotData);
		}

		WaitForResponse(m_CancellationTokenSource.Token);
	}

	/// <summary>
	/// Three 150 ms delays, each preceded by a cancellation check, then a final check before the
	/// resend.
	/// </summary>
	private async Task WaitForResponse(CancellationToken cancellationToken)
	{
		for(int i=0; i<3; i++)
		{
			cancellationToken.ThrowIfCancellationRequested();

			await Task.Delay(150);
        }

		cancellationToken.ThrowIfCancellationRequested();

		Debug.Log($"[##] Couldn't get a ack message from GSPro. Retry send shot message!");
		Send();
	}
}
