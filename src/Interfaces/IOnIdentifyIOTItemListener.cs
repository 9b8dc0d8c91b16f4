/*
 * Two callback contracts: device actions keyed by MAC address, and opening device settings or
 * reloading data.
 */
namespace DominaCloud
{
    public interface iOnIdentifyIOTItemListener
    {
        void onIdentifyDevice(string macAddress);
        void onSelectedDevice(string macAddress);
    }

    public interface IOnDeviceIOTItemListener
    {
        void OnOpenSettingIOT(deviceInfo deviceInfo);
        void OnReloadData();
    }
}
