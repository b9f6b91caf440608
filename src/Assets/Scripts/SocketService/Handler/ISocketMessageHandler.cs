/*
 * Callbacks SocketManager raises on connection changes, on each extracted JSON message and after
 * each completed write.
 */
using UnityEngine;

namespace Velsalio.Services
{
    public interface ISocketMessageHandler
    {
        void OnTCPConnectStateChanged(bool isConnected);
        void OnRecievedMessage(string message, int length);
        void OnSendMessage(byte[] message, int length);
    }
}
