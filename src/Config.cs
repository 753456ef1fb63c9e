/*
 * Holds one public integer port setting, which is zero until assigned.
 */
namespace WSTClient
{
    public class Config
    {
        public int WSTPort;
    }
}
