/*
 * Message reporting the device model and serial. The constructor tags it by setting the inherited
 * Command to "DeviceInfo".
 */
namespace Velsalio
{
    //Device info message
        public class DRANOFENDeviceInfo : DRANOFENMessage
    {
        public DRANOFENDeviceInfo(string model, string serial)
        {
            Command = "DeviceInfo";
            Model = model;
            Serial = serial;
        }
        public string Model { get; set; }
        public string Serial { get; set; }
    }
}
