/*
 * Plain record of a player's name, MAC, host address, model and version, exposed as get/set pairs
 * with no checks. Each field stays null until it is set.
 */
using Crestron.SimplSharp;
using Zenvatix.SimplSharp.BluOS;
 
namespace solriRo
{
    // Device details
    sealed class DeviceInfo
    {
        string name;
        string mac;
        /// <summary>
        /// Unlike the other fields, which are strings, the address is stored as an IPAddress
        /// object.
        /// </summary>
        IPAddress hostAddress;
        string model;
        string version;

        public DeviceInfo()
        {
        }

        public string GetName() { return name; }
        public void SetName(string value) { name = value; }

        public string GetMac() { return mac; }
        public void SetMac(string value) { mac = value; }

        public IPAddress GetHostAddress() { return hostAddress; }
        public void SetHostAddress(IPAddress value) { hostAddress = value; }

        public string GetModel() { return model; }
        public void SetModel(string value) { model = value; }

        public string GetVersion() { return this.version; }
        public void SetVersion(string value) { this.version = value; }

    }
}
