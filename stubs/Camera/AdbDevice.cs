// Part of the camera stand-in: the device side of the ADB protocol over TCP, without authentication, for what
// Debian's adb asks of it: connect, shell: commands, sync: for push, reboot: and tcpip:.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

sealed class AdbDevice
{
    const uint Connect = 0x4e584e43, Open = 0x4e45504f, Okay = 0x59414b4f, Close = 0x45534c43, Write = 0x45545257;
    static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    readonly Stream stream;
    readonly Dictionary<uint, SyncService> syncs = new Dictionary<uint, SyncService>();
    uint lastId;

    public AdbDevice(Stream stream) => this.stream = stream;

    public async Task Run()
    {
        try
        {
            while (true)
            {
                var header = await ReadAsync(24);
                var command = BitConverter.ToUInt32(header, 0);
                var remote = BitConverter.ToUInt32(header, 4);
                var local = BitConverter.ToUInt32(header, 8);
                var data = await ReadAsync(BitConverter.ToInt32(header, 12));
                if (command == Connect)
                    Send(Connect, 0x01000001, 256 * 1024, Latin1.GetBytes($"device::ro.product.name={Camera.State.Name};features="));
                else if (command == Open)
                    OpenService(remote, Latin1.GetString(data).TrimEnd('\0'));
                else if (command == Write && syncs.TryGetValue(local, out var sync))
                {
                    Send(Okay, local, remote);
                    sync.Receive(data);
                }
                else if (command == Close)
                    syncs.Remove(local);
            }
        }
        catch (IOException)
        {
        }
    }

    void OpenService(uint remote, string service)
    {
        var local = ++lastId;
        var name = service.Split(':')[0];
        Camera.Log($"adb: {service}");
        Send(Okay, local, remote);
        // The reboot service only closes the stream, and tcpip only answers with the text adbd
        // prints: nothing restarts, and ADB stays on port 5555.
        if (name == "shell")
            Reply(local, remote, Camera.Shell(service.Substring(6)));
        else if (name == "sync")
            syncs[local] = new SyncService(this, local, remote);
        else if (name == "reboot")
            Reply(local, remote, string.Empty);
        else if (name == "tcpip")
            Reply(local, remote, $"restarting in TCP mode port: {service.Substring(6)}\n");
        else
            Send(Close, local, remote);
    }

    void Reply(uint local, uint remote, string output)
    {
        if (output.Length > 0)
            Send(Write, local, remote, Latin1.GetBytes(output));
        Send(Close, local, remote);
    }

    void Send(uint command, uint arg0, uint arg1, byte[] data = null)
    {
        data ??= new byte[0];
        var message = new[] { command, arg0, arg1, (uint)data.Length, (uint)data.Sum(b => b), ~command }
            .SelectMany(BitConverter.GetBytes).Concat(data).ToArray();
        lock (stream)
            stream.Write(message, 0, message.Length);
    }

    async Task<byte[]> ReadAsync(int count)
    {
        var buffer = new byte[count];
        for (var read = 0; read < count;)
        {
            var n = await stream.ReadAsync(buffer, read, count - read);
            if (n == 0)
                throw new EndOfStreamException();
            read += n;
        }
        return buffer;
    }

    /// <summary>The file-sync service: STAT, then SEND, DATA and DONE for a push, then QUIT.</summary>
    sealed class SyncService
    {
        readonly AdbDevice device;
        readonly uint local, remote;
        readonly List<byte> pending = new List<byte>();
        readonly MemoryStream file = new MemoryStream();
        string path;

        public SyncService(AdbDevice device, uint local, uint remote) => (this.device, this.local, this.remote) = (device, local, remote);

        public void Receive(byte[] data)
        {
            pending.AddRange(data);
            while (pending.Count >= 8)
            {
                var id = Latin1.GetString(pending.Take(4).ToArray());
                var length = BitConverter.ToInt32(pending.Skip(4).Take(4).ToArray(), 0);
                var size = id == "DONE" || id == "QUIT" ? 0 : length;
                if (pending.Count < 8 + size)
                    return;
                var body = pending.Skip(8).Take(size).ToArray();
                pending.RemoveRange(0, 8 + size);
                Handle(id, body);
            }
        }

        void Handle(string id, byte[] body)
        {
            switch (id)
            {
                case "STAT":
                    var asked = Latin1.GetString(body);
                    bool isFile, isFolder;
                    lock (Camera.Gate)
                    {
                        isFile = Camera.State.Files.ContainsKey(asked);
                        isFolder = Camera.State.Files.Keys.Any(known => known.StartsWith(asked.TrimEnd('/') + "/"));
                    }
                    // Size and modification time are always sent as zero, whereas a device gives
                    // the file's own values.
                    var mode = isFile ? 0x81a4u : isFolder ? 0x41edu : 0u;
                    device.Send(Write, local, remote, Latin1.GetBytes("STAT").Concat(new[] { mode, 0u, 0u }.SelectMany(BitConverter.GetBytes)).ToArray());
                    break;
                case "SEND":
                    path = Latin1.GetString(body).Split(',')[0];
                    file.SetLength(0);
                    break;
                case "DATA":
                    file.Write(body, 0, body.Length);
                    break;
                case "DONE":
                    Camera.Store(path, Latin1.GetString(file.ToArray()));
                    device.Send(Write, local, remote, Latin1.GetBytes("OKAY\0\0\0\0"));
                    break;
                case "QUIT":
                    device.Send(Close, local, remote);
                    break;
            }
        }
    }
}
