// Stand-in for the maker's mDNS browser: one multicast query for the camera's service type, and the answers read back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using SoldeNiaTools.Enums;
using SoldeNiaTools.Models;

namespace SoldeNiaTools.Zeroconf
{
    public class OnoBrowser
    {
        public const string ServiceType = "_rayfin._tcp.local";
        static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

        /// <summary>The address of the interface that sends the query: the setting RAYFIN_MDNS_INTERFACE, else the system's choice.</summary>
        public IPAddress Interface { get; set; } =
            IPAddress.TryParse(Environment.GetEnvironmentVariable("RAYFIN_MDNS_INTERFACE"), out var address) ? address : null;

        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(2);

        public IEnumerable<CameraInfo> Browse()
        {
            var query = new Request { RecursionDesired = false };
            query.Questions.Add(new Question(new Domain(ServiceType), RecordType.PTR, RecordClass.IN));
            var records = new List<IResourceRecord>();
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                if (Interface != null)
                    udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, Interface.GetAddressBytes());
                var bytes = query.ToArray();
                udp.Send(bytes, bytes.Length, Group);
                var end = DateTime.Now + Timeout;
                while (DateTime.Now < end)
                {
                    udp.Client.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.Now).TotalMilliseconds);
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    try
                    {
                        var response = Response.FromArray(udp.Receive(ref from));
                        records.AddRange(response.AnswerRecords.Concat(response.AdditionalRecords));
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    catch (ArgumentException)
                    {
                        // not a DNS message
                    }
                }
            }

            foreach (var pointer in records.OfType<PointerResourceRecord>().Where(r => r.Name.ToString() == ServiceType))
            {
                var service = records.OfType<ServiceResourceRecord>().FirstOrDefault(r => r.Name.Equals(pointer.PointerDomainName));
                var host = records.OfType<IPAddressResourceRecord>().FirstOrDefault(r => service != null && r.Name.Equals(service.Target));
                if (host == null)
                    continue;
                var name = pointer.PointerDomainName.ToString().Split('.')[0];
                yield return new CameraInfo
                {
                    Name = name,
                    TCPAddress = new EthernetAddress(host.IPAddress, service.Port, name),
                    CameraType = CameraType.Rayfin,
                };
            }
        }
    }
}
