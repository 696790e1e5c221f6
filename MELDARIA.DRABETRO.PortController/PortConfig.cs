/*
 * Base port settings: a title with a fixed default that can be changed, and IsEnable and IsServer
 * hooks that report false until a subclass overrides them.
 */
namespace MELDARIA.DRABETRO.PortController
{
    public class PortConfig
    {
        protected string _strPortTitle;

        public PortConfig()
        {
            _strPortTitle = "通信ポート";
        }

        public string PortTitle
        {
            get { return _strPortTitle; }
            set { _strPortTitle = value; }
        }

        public virtual bool IsEnable()
        {
            return false;
        }

        public virtual bool IsServer()
        {
            return false;
        }
    }
}
