/*
 * Device status message carrying connection and status strings. Its constructor sets the inherited
 * Command to "DeviceStatus" and stores both values without checks.
 */
using UnityEngine;

namespace Velsalio
{
    //Device status message
    public class DRANOFENDeviceStatus : DRANOFENMessage
    {
        public DRANOFENDeviceStatus(string connection, string status)
        {
            Command = "DeviceStatus";
            Connection = connection;
            Status = status;
        }
        public string Connection { get; set; }
        public string Status { get; set; }
    }
}
