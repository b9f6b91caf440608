/*
 * Runs one static TCP client for the app. StartClient connects to a literal IP address, tells
 * every ISocketMessageHandler, starts the HandleMessageQueue coroutine on the singleton, and then
 * reads in a loop, decoding UTF-8 into m_buffer and handing each complete brace-balanced JSON
 * object to the handlers. Outgoing data goes through SendMessage into a queue that the coroutine
 * drains one message per 0.033 s via WriteMessage. All fields are static, so every caller shares
 * one connection, buffer and handler list; Disconnect closes the connection and reports it as
 * lost.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Velsalio.Services
{
    public class SocketManager : SingletonMonoBehaviour<SocketManager>
    {
        private static TcpClient m_Client;
        private static NetworkStream m_Stream;
        private static List<ISocketMessageHandler> m_Handlers;
        /// <summary>
        /// Filled by SendMessage and drained by HandleMessageQueue; items dequeued while m_Stream
        /// is null are dropped by WriteMessage.
        /// </summary>
        private static Queue<byte[]> m_Queue = new Queue<byte[]>();

        private static bool m_IsConnected = false;

        /// <summary>
        /// Holds decoded text between reads until a complete JSON object can be cut out.
        /// </summary>
        private static StringBuilder m_buffer = new StringBuilder();

        /// <summary>
        /// The 256-byte read buffer feeds a stateful decoder that keeps a UTF-8 sequence split
        /// across two reads and finishes it on the next one; m_Chars is sized for the most
        /// characters 256 bytes can yield.
        /// </summary>
        private static byte[] responseData = new byte[256];
        private static Decoder m_Decoder = Encoding.UTF8.GetDecoder();
        private static char[] m_Chars = new char[Encoding.UTF8.GetMaxCharCount(responseData.Length)];
        private static WaitForSeconds m_WaitForSeconds = new WaitForSeconds(0.033f);
        private static Coroutine m_QueueCoroutine;

        public static void AddHandler(ISocketMessageHandler handler)
        {
            if (m_Handlers == null)
            {
                m_Handlers = new List<ISocketMessageHandler>();
            }

            m_Handlers.Add(handler);
        }

        public static void RemoveHandler(ISocketMessageHandler handler)
        {
            if (m_Handlers != null && m_Handlers.Contains(handler))
            {
                m_Handlers.Remove(handler);
            }
        }

        /// <summary>
        /// IPAddress.Parse throws on a host name, so the host must be a literal IP address; the
        /// outer catch logs that error and calls Disconnect. The client is disposed when the read
        /// loop ends.
        /// </summary>
        public static async Task StartClient(string host, int port)
        {
            try
            {
                using (m_Client = new TcpClient())
                {
                    await m_Client.ConnectAsync(IPAddress.Parse(host), port);
                    m_Stream = m_Client.GetStream();

                    if (m_Handlers != null)
                    {
                        for (var i = 0; i < m_Handlers.Count; i++)
                        {
                            m_Handlers[i].OnTCPConnectStateChanged(true);
                        }
                    }

                    m_IsConnected = true;
                    // Any previous writer coroutine is stopped, so only one drains the queue.
                    if (m_QueueCoroutine != null)
                    {
                        SocketManager.Instance.StopCoroutine(m_QueueCoroutine);
                    }

                    m_QueueCoroutine = SocketManager.Instance.StartCoroutine(HandleMessageQueue());

                    try
                    {
                        while (m_IsConnected)
                        {
                            var bytes = await m_Stream.ReadAsync(responseData, 0, responseData.Length);

                            // A zero-byte read means the peer closed the stream.
                            if (bytes == 0)
                            {
                                SocketManager.Disconnect();
                                break;
                            }

                            // Decoded characters are appended; bytes that end mid-character stay
                            // in the decoder for the next read.
                            m_buffer.Append(m_Chars, 0, m_Decoder.GetChars(responseData, 0, bytes, m_Chars, 0));

                            var message = string.Empty;

                            // Every complete object in the buffer is dispatched before the next
                            // read, 100 ms apart. The length passed is the byte count of the last
                            // read, not the length of the message.
                            while ((message = SocketManager.GetJsonResponse(m_buffer)) != string.Empty)
                            {
                                if (message != string.Empty && m_Handlers != null)
                                {
                                    for (var i = 0; i < m_Handlers.Count; i++)
                                    {
                                        m_Handlers[i].OnRecievedMessage(message, bytes);
                                    }
                                }

                                await Task.Delay(100);
                            }
                        }
                    }
                    catch (System.IO.IOException exception)
                    {
                        // An I/O error ends the loop and disconnects; the using block then
                        // disposes the client.
                        Debug.LogException(exception);
                        SocketManager.Disconnect();
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                SocketManager.Disconnect();
            }
        }

        /// <summary>
        /// Handlers are notified with false on every call, even when nothing was connected;
        /// clearing m_IsConnected ends the read loop.
        /// </summary>
        public static void Disconnect()
        {
            if (m_Client != null)
            {
                m_Client.Close();
            }

            m_IsConnected = false;
            m_Stream = null;

            if (m_Handlers != null)
            {
                for (var i = 0; i < m_Handlers.Count; i++)
                {
                    m_Handlers[i].OnTCPConnectStateChanged(false);
                }
            }
        }

        /// <summary>
        /// Only queues the data; nothing is written until HandleMessageQueue dequeues it.
        /// </summary>
        public static void SendMessage(byte[] data)
        {
            if (m_Queue != null)
            {
                m_Queue.Enqueue(data);
            }
        }

        /// <summary>
        /// Data is dropped when there is no stream; handlers hear of a send only after WriteAsync
        /// completes.
        /// </summary>
        private static async Task WriteMessage(byte[] data)
        {
            if (m_Stream != null)
            {
                await m_Stream.WriteAsync(data, 0, data.Length);

                if (m_Handlers != null)
                {
                    for (var i = 0; i < m_Handlers.Count; i++)
                    {
                        m_Handlers[i].OnSendMessage(data, data.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Scans from the first '{' and counts nesting until it returns to zero, then returns that
        /// object and removes it from the buffer, leaving any text before it in place. Example: a
        /// buffer holding {"a":{}}{"b" gives {"a":{}} and keeps {"b" for a later read. Returns
        /// empty, with the buffer unchanged, when there is no '{' or the object is not yet
        /// complete.
        /// </summary>
        public static string GetJsonResponse(StringBuilder buffer)
        {
            string buf = buffer.ToString();

            var startIndex = buf.IndexOf('{');

            if (startIndex == -1)
            {
                return string.Empty;
            }

            var endIndex = -1;
            var count = 0;

            for (var i = startIndex; i < buf.Length; i++)
            {
                if (buf[i] == '{')
                {
                    count++;
                }
                else if (buf[i] == '}')
                {
                    count--;
                }

                if (count == 0)
                {
                    endIndex = i;
                    break;
                }
            }

            if (endIndex == -1)
            {
                return string.Empty;
            }

            // 추출한 JSON 문자열
            string result = buf.Substring(startIndex, endIndex - startIndex + 1);

            // 처리한 부분을 삭제(prune)
            buffer.Remove(startIndex, endIndex - startIndex + 1);

            return result;
        }

        /// <summary>
        /// Writes at most one message per 0.033 s. WriteMessage is started without being awaited,
        /// so the next tick does not wait for the previous write.
        /// </summary>
        private static System.Collections.IEnumerator HandleMessageQueue()
        {
            while (true)
            {
                if (m_Queue.Count > 0)
                {
                    SocketManager.WriteMessage(m_Queue.Dequeue());
                }

                yield return m_WaitForSeconds;
            }
        }
    }
}
