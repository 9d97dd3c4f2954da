/*
 * Plain data holder pairing a product name with an SMS number.
 */
namespace GeoInstallerX
{
    public class ListItemDeviceType
    {
        public string productName;
        public string smsNumber;
    }
}
