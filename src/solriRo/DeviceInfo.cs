using Crestron.SimplSharp;
using Zenvatix.SimplSharp.BluOS;
 
namespace solriRo
{
    // Device details
    sealed class DeviceInfo
    {
        string name;
        string model;
        IPAddress hostAddress;
        string serial;
        string group;

        public DeviceInfo()
        {
        }

        public string GetName() { return name; }
        public void SetName(string value) { name = value; }

        public string GetModel() { return model; }
        public void SetModel(string value) { model = value; }

        public IPAddress GetHostAddress() { return hostAddress; }
        public void SetHostAddress(IPAddress value) { hostAddress = value; }

        public string GetSerial() { return serial; }
        public void SetSerial(string value) { serial = value; }

        public string GetGroup() { return this.group; }
        public void SetGroup(string value) { this.group = value; }

    }
}
