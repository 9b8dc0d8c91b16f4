/*
 * Callback that reports an identified IP address and whether it is a cloud address.
 */
namespace DominaCloud
{
    public interface iOnIOTIpAddressListener
    {
        void onIdentifyIPAddress(string ipAddress, bool isCloud);
    }
}
