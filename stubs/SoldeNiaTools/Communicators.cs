// Stand-in for the maker's communicators: the link interface and its TCP implementation, one text line a message.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using SoldeNiaTools.Communicators.Interfaces;
using SoldeNiaTools.Messaging.Models;
using SoldeNiaTools.Models;

namespace SoldeNiaTools.Messaging.Models
{
    public class NotifyEventArgs : EventArgs
    {
        public NotifyEventArgs(string message) => Message = message;

        public string Message { get; }
    }
}

namespace SoldeNiaTools.Communicators.Interfaces
{
    public interface ICommunicator
    {
        /// <summary>Raised with each line that the other end sends.</summary>
        event EventHandler<NotifyEventArgs> DataReceived;

        /// <summary>Raised with true when the link is made and with false when it is lost.</summary>
        event EventHandler<bool> IsConnectedChanged;

        /// <summary>Raised with true before a message is sent and with false after.</summary>
        event EventHandler<bool> IsSendingChanged;

        Dictionary<string, string> Address { get; }

        bool IsConnected { get; }

        Task SendAsync(string message);
    }
}

namespace SoldeNiaTools.Communicators
{
    public class SubCTCPClient : ICommunicator
    {
        TcpClient client;
        StreamWriter writer;

        public event EventHandler<NotifyEventArgs> DataReceived;
        public event EventHandler<bool> IsConnectedChanged;
        public event EventHandler<bool> IsSendingChanged;

        public Dictionary<string, string> Address { get; private set; }

        public bool IsConnected => client?.Connected == true;

        public async Task<bool> ConnectAsync(EthernetAddress address)
        {
            Address = address;
            client = new TcpClient();
            try
            {
                await client.ConnectAsync(address.Address, address.Port);
            }
            catch (SocketException)
            {
                return false;
            }
            var stream = client.GetStream();
            writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\n" };
            _ = ReadAsync(new StreamReader(stream));
            IsConnectedChanged?.Invoke(this, true);
            return true;
        }

        public void Disconnect() => client?.Close();

        /// <summary>Writes the message as one line; messages sent at once go out one after the other.</summary>
        public Task SendAsync(string message)
        {
            IsSendingChanged?.Invoke(this, true);
            lock (writer)
                writer.WriteLine(message);
            IsSendingChanged?.Invoke(this, false);
            return Task.CompletedTask;
        }

        async Task ReadAsync(StreamReader reader)
        {
            try
            {
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                    DataReceived?.Invoke(this, new NotifyEventArgs(line));
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
            IsConnectedChanged?.Invoke(this, false);
        }
    }
}
