/*
 * Shows the app version and offers a store link when a newer release exists. Awake wires the
 * button and disables it. The Start coroutine fetches a JSON config and reads its version field,
 * and NeedUpdate compares that with Application.version; UpdateVersionText then sets the text, its
 * colour and the button state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Velsalio.Services
{
    public class VersionChecker : MonoBehaviour 
    {
        [SerializeField] private TMP_Text versionText;
        [SerializeField] private Button versionButton;
        
        private string storeURL = "https://www.launchmonitor.example";

        private void Awake() 
        {
            // The button stays disabled until Start finds a newer server version.
            versionButton.onClick.AddListener(() => Application.OpenURL(storeURL));
            versionButton.interactable = false;
        }
        
        private IEnumerator Start()
        {
            var clientVersion = VersionChecker.GetClientVersion();
            var serverVersion = string.Empty;

            var url = "https://api.launchmonitor.example/v1/config";
            
            using (UnityWebRequest webRequest = UnityWebRequest.Get(url))
            {
                yield return webRequest.SendWebRequest();
                
                // Any failed request leaves serverVersion empty, which NeedUpdate treats as no
                // update, so only the current version is shown.
                switch (webRequest.result)
                {
                    case UnityWebRequest.Result.ConnectionError:
                    case UnityWebRequest.Result.DataProcessingError:
                        Debug.LogError("Get server version error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.ProtocolError:
                        Debug.LogError("Get server version error: " + webRequest.error);
                        break;
                    case UnityWebRequest.Result.Success:
                        var json = JObject.Parse(webRequest.downloadHandler.text);
                        
                        // A missing field also leaves the server version empty.
                        if (json["GSProConnectorVersion"] != null)
                        {
                            serverVersion = json["GSProConnectorVersion"].ToString();
                        }
                        break;
                }
            }
            
            Debug.Log("Client : " + clientVersion + ", Server : " + serverVersion);
            
            if (VersionChecker.NeedUpdate(clientVersion, serverVersion))
            {
                UpdateVersionText("The new version available!!   v" + clientVersion, true);
            }
            else
            {
                UpdateVersionText("v" + clientVersion, false);
            }
        }

        /// <summary>
        /// When enabled, the text is blue and the button clickable; otherwise the text is black and
        /// the button disabled.
        /// </summary>
        private void UpdateVersionText(string version, bool enable)
        {
            versionText.text = version ?? "";
            versionText.color = enable ? Color.blue : Color.black;
            versionButton.interactable = enable;
        }

        public static string GetClientVersion()
        {
            return Application.version;
        }
        
        /// <summary>
        /// Compares dot-separated parts numerically from left to right, treating missing parts as
        /// 0, and the first unequal part decides. Examples: 1.2 against 1.2.1 is true at the third
        /// part (0 &lt; 1); 1.10 against 1.9 is false since 10 &gt; 9; equal versions return false.
        /// A non-numeric part makes int.Parse throw FormatException.
        /// </summary>
        public static bool NeedUpdate(string clientVersion, string serverVersion)
        {
            // A missing version on either side means no update.
            if (string.IsNullOrEmpty(clientVersion) || string.IsNullOrEmpty(serverVersion))
            {
                return false;
            }
            
            string[] clientParts = clientVersion.Split('.');
            string[] serverParts = serverVersion.Split('.');

            for (int i = 0; i < Math.Max(clientParts.Length, serverParts.Length); i++)
            {
                int client = i < clientParts.Length ? int.Parse(clientParts[i]) : 0;
                int server = i < serverParts.Length ? int.Parse(serverParts[i]) : 0;

                if (client < server)
                {
                    return true;
                }
                else if (client > server)
                {
                    return false;
                }
            }

            return false;
        }
    }
}
