/*
 * Bridges a socket connection to a list of message handlers. The constructor registers with
 * SocketManager, which then reports connection changes and incoming text back through the
 * ISocketMessageHandler callbacks. Incoming JSON is parsed, and its Command field picks a case.
 * That case calls the matching IDorvoRixMessageHandler method on every registered handler, in list
 * order. Outgoing messages go straight to SocketManager as ASCII bytes.
 */
using System;
using System.Collections.Generic;
using Velsalio.Services;
using Newtonsoft.Json.Linq;
using UnityEngine;

public class VirtualSimualtorConnector : ISocketMessageHandler
{
    public bool IsConnected
    {
        get { return m_IsConnected; }
    }
    
    /// <summary>
    /// Created on the first AddHandler, so every dispatch loop checks it for null. Duplicates are
    /// allowed, and a handler added twice is called twice.
    /// </summary>
    private List<IDorvoRixMessageHandler> m_Handlers;
    /// <summary>
    /// Holds the last state SocketManager reported, not a live check of the socket.
    /// </summary>
    private bool m_IsConnected;
    
    public VirtualSimualtorConnector()
    {
        SocketManager.AddHandler(this);
    }

    public void AddHandler(IDorvoRixMessageHandler handler)
    {
        if (m_Handlers == null)
        {
            m_Handlers = new List<IDorvoRixMessageHandler>();
        }

        m_Handlers.Add(handler);
    }

    public void RemoveHandler(IDorvoRixMessageHandler handler)
    {
        // Remove drops only the first matching entry.
        if (m_Handlers != null && m_Handlers.Contains(handler))
        {
            m_Handlers.Remove(handler);
        }
    }

    public void Connect(string host, int port)
    {
        SocketManager.StartClient(host, port); 
    }

    public void Disconnect()
    {
        SocketManager.Disconnect();
    }

    public void SendMessage(string jsonMessage)
    {
        try
        {
            // ASCII encoding replaces any non-ASCII character with '?' before sending.
            SocketManager.SendMessage(System.Text.Encoding.ASCII.GetBytes(jsonMessage));
        } 
        catch(Exception e)
        {
            Debug.LogException(e);
        }
    }
    
    public void OnTCPConnectStateChanged(bool isConnect)
    {
        // State is stored before the handlers run, so a handler that reads IsConnected sees the
        // new value.
        m_IsConnected = isConnect;

        if (m_Handlers != null)
        {
            for (int index = 0; index < m_Handlers.Count; index++)
            {
                m_Handlers[index].OnTCPCOnnectionStateChanged(isConnect);
            }
        }
    }

    public void OnRecievedMessage(string message, int length)
    {
        try
        {
            Debug.Log(message);
            
            JObject jsonObject = JObject.Parse(message);
            // Command matching ignores case because of ToLower. A message without a Command key
            // throws here, and the catch below only logs it. Commands that match no case fall
            // through the switch and are ignored.
            string command = jsonObject["Command"].ToString().ToLower();

            switch (command)
            {
                case "arm" :
                    if (m_Handlers != null)
                    {
                        for (int index = 0; index < m_Handlers.Count; index++)
                        {
                            m_Handlers[index].OnArmMessage(true);
                        }
                    }
                    break;
                
                case "disarm" :
                    if (m_Handlers != null)
                    {
                        for (int index = 0; index < m_Handlers.Count; index++)
                        {
                            m_Handlers[index].OnArmMessage(false);
                        }
                    }
                    break;

                case "playerdata" :
                    if (m_Handlers != null)
                    {
                        // Handedness and ClubType are read only when handlers exist. If either key
                        // is missing, the exception aborts the dispatch and is logged.
                        string handedness = jsonObject["Handedness"].ToString();
                        string clubType = jsonObject["ClubType"].ToString();
                    
                        for (int index = 0; index < m_Handlers.Count; index++)
                        {
                            m_Handlers[index].OnPlayerDataMessage(handedness, clubType);
                        }
                    }
                    break;
                
                case "shotcomplete" :
                    if (m_Handlers != null)
                    {
                        for (int index = 0; index < m_Handlers.Count; index++)
                        {
                            m_Handlers[index].OnShotCompleteMessage();
                        }
                    }
                    break;
                
                case "disconnect" :
                    if (m_Handlers != null)
                    {
                        for (int index = 0; index < m_Handlers.Count; index++)
                        {
                            m_Handlers[index].OnDisconnectMessage();
                        }
                    }
                    break;
                
                case "ack" :
                    if (m_Handlers != null)
                    {
                        // Received and Status are passed as their JSON string forms; for example
                        // {"Command":"Ack","Received":"Arm","Status":"Ok"} delivers ("Arm", "Ok").
                        var received = jsonObject["Received"].ToString();
                        var status = jsonObject["Status"].ToString();

                        for (int index = 0; index < m_Handlers.Count; index++)
                        {
                            m_Handlers[index].OnAckMessage(received, status);
                        }
                    }
                    break;
                
                case "getdeviceinfo" :
                    if (m_Handlers != null)
                    {
                        for (int index = 0; index < m_Handlers.Count; index++)
                        {
                            m_Handlers[index].OnGetDeviceInfoMessage();
                        }
                    }
                    break;
            }
        }
        catch (Exception e)
        {
            // Parse errors and exceptions thrown by any handler land here, so one failing handler
            // stops the remaining handlers for that message.
            Debug.LogException(e);
        }
    }

    public void OnSendMessage(byte[] message, int length)
    {
        
    }
}
