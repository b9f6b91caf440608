/*
 * Connects to a local simulator over TCP through the static SocketManager, sends shot data as
 * ASCII JSON, and fans incoming responses out to registered IGSProMessageHandler listeners. Awake
 * registers this component with SocketManager, which then reports connection changes to
 * OnTCPConnectStateChanged and incoming text to OnRecievedMessage. Responses are deserialized into
 * GSPro.ResponseData and dispatched by Code. Handlers live in a list created on the first
 * AddHandler, and each callback loops over it in registration order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Velsalio.Services;
using Newtonsoft.Json;
using UnityEngine;

public class GSProConnector : MonoBehaviour, ISocketMessageHandler
{
    /// <summary>
    /// ConnectToGSPro always targets this loopback address and port, so the simulator must run on
    /// the same machine.
    /// </summary>
    public readonly string k_host = "127.0.0.1";
    public readonly int k_port = 921;

    public readonly string k_DeviceID = "DorvoRix";
    public readonly string k_Units = "Yards";
    public readonly string k_APIversion = "1";

    private List<IGSProMessageHandler> m_Handlers;
    /// <summary>
    /// Starts false and changes only in OnTCPConnectStateChanged, mirroring the last state
    /// SocketManager reported.
    /// </summary>
    private bool m_IsConnected = false;

    public bool IsConnected { get => m_IsConnected; }

    private void Awake()
    {
        SocketManager.AddHandler(this);
    }

    public void AddHandler(IGSProMessageHandler handler)
    {
        if (m_Handlers == null)
        {
            m_Handlers = new List<IGSProMessageHandler>();
        }

        // Duplicates are not checked, so a handler added twice gets each callback twice;
        // RemoveHandler removes one entry per call.
        m_Handlers.Add(handler);
    }

    public void RemoveHandler(IGSProMessageHandler handler)
    {
        if (m_Handlers != null)
        {
            if (m_Handlers.Contains(handler))
            {
                m_Handlers.Remove(handler);
            }
        }
    }

    public void ConnectToGSPro()
    {
        SocketManager.StartClient(k_host, k_port);
    }

    public void SendMessage(GSPro.ShotData shotData)
    {
        try
        {
            string serializedJson = JsonConvert.SerializeObject(shotData);       
            // Characters outside ASCII become '?' under ASCII encoding; serialization or socket
            // exceptions are logged rather than thrown to the caller.
            SocketManager.SendMessage(Encoding.ASCII.GetBytes(serializedJson));
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnTCPConnectStateChanged(bool isConnect)
    {
        m_IsConnected = isConnect;

        if (m_Handlers != null)
        {
            for (int i = 0; i < m_Handlers.Count; i++)
            {
                m_Handlers[i].OnTCPCOnnectionStateChanged(isConnect);
            }
        }
    }

    public void OnRecievedMessage(string message, int length)
    {
        // Deserialize json string
        try
        {
            // Malformed JSON throws and is logged by the catch below; a JSON null yields null and
            // is ignored.
            GSPro.ResponseData response = JsonConvert.DeserializeObject<GSPro.ResponseData>(message);

            if (response != null)
            {
                // Codes 200 to 203 each map to a dedicated callback, with 201 forwarded only when
                // it carries a Player; any other code goes to OnResponseMessage with its own code,
                // the same callback 200 uses.
                switch (response.Code)
                {
                    case 200:
                        // Success message
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnResponseMessage(200, response.Message);
                            }
                        }                           
                        break;

                    case 201:
                        // Player info message
                        if (response.Player != null && m_Handlers != null)
                        {
                            for(int i=0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnPlayerInfoMessage(response.Player);
                            }
                        }
                        break;

                    case 202:
                        // Ready message
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnReadySignal();
                            }
                        }
                        break;

                    case 203:
                        // Round ended message
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnRoundEndedSignal();
                            }
                        }
                        break;

                    default:
                        if (m_Handlers != null)
                        {
                            for (int i = 0; i < m_Handlers.Count; i++)
                            {
                                m_Handlers[i].OnResponseMessage(response.Code, response.Message);
                            }
                        }
                        break;
                }                    
            }
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }
    }

    public void OnSendMessage(byte[] message, int length)
    {
    }
}
