/*
 * Reports device use once, after both the GSPro and Bluetooth connections are up. Start runs as a
 * coroutine that checks every frame until both are connected. It then reads the device UUID and
 * stops if that is empty. Otherwise it posts a single form section with a fixed cn value and the
 * UUID as sn, and logs either the request error or the serial number.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

public class ServerLogger : MonoBehaviour
{
    [SerializeField]
    private GSProConnector m_Connector;
    [SerializeField]
    private Velsalio.Services.DRANOFENConnector m_DRANOFENConnector;

    private string url = "https://telemetry.example/v1/usage";
    private IEnumerator Start()
    {
        yield return new WaitUntil(() => 
        {
            return m_Connector.IsConnected && m_DRANOFENConnector.IsConnected;
        });
        
        var formData = new List<IMultipartFormSection>();

        string uuid = m_DRANOFENConnector.GetDeviceUuid();

        if(string.IsNullOrEmpty(uuid))
        {
            yield break;
        }

        formData.Add(new MultipartFormDataSection("cn=gspro&sn="+uuid));
        UnityWebRequest www = UnityWebRequest.Post(url, formData);

        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success) 
        {
            Debug.Log(www.error);
        }
        else 
        {
            Debug.Log("serial number:" + uuid + " uses gspro");
        }
    }
}
