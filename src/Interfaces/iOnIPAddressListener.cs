namespace DominaCloud
{
    public interface iOnIOTIpAddressListener
    {
        void onIdentifyIPAddress(string macAddress, bool isCloud);
    }
}
