/*
 * Callbacks that the Bluetooth connector raises for scan results, link changes, readiness, and
 * parsed shot and club measurements. DRANOFENConnector calls them on each registered
 * implementation in order of registration.
 */
namespace Velsalio.Services
{
    public interface IDorvoRixBLEMessageHandler
    {
        void OnScanResult(string addr, int addrLength, string name, int nameLength, int rssi);
        void OnBluetoothConnected();
        void OnBluetoothDisconnected();
        void OnReadyData(bool hasFind, bool isReady);
        void OnShotData(float speed, float angle, float dir, float srate, float saxis, float sback, float sside);
        void OnClubData(float path, float faceAngle, float attackAngle, float dynamicLoft);
    }
}
