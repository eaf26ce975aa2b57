// Stand-in for the maker's camera and address models: the members that the project reads.
using System.Collections.Generic;
using System.Net;
using SoldeNiaTools.Enums;

namespace SoldeNiaTools.Enums
{
    public enum CameraType { Rayfin }
}

namespace SoldeNiaTools.Models
{
    public class CameraInfo
    {
        public string Name { get; set; }
        public string PreferredName => Name;
        public EthernetAddress TCPAddress { get; set; }
        public CameraType CameraType { get; set; }
    }

    /// <summary>An IP address, port and name, also readable as a map under "Address", "Port" and "Name".</summary>
    public class EthernetAddress : Dictionary<string, string>
    {
        public EthernetAddress(IPAddress address, int port, string name)
        {
            Address = address;
            Port = port;
            this["Address"] = address.ToString();
            this["Port"] = port.ToString();
            this["Name"] = name;
        }

        public IPAddress Address { get; }
        public int Port { get; }
    }
}
