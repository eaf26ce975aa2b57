// Stand-in for the Rayfin camera, a device: it serves ADB on 5555, the control port 8888, the rf device's settings
// over HTTP on 5000 and an mDNS responder, all acting on state that it keeps in memory, seeded from a data file,
// and it prints each request it serves.
// Start: mono Camera.exe [DATA-FILE] [ADDRESS]; the defaults are camera.json beside it and 127.0.0.1.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using Newtonsoft.Json;

class Camera
{
    const string ServiceType = "_rayfin._tcp.local";
    public static readonly object Gate = new object();

    public string Name { get; set; }
    public Dictionary<string, string> Properties { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> Files { get; set; } = new Dictionary<string, string>();
    public Dictionary<string, string> Settings { get; set; } = new Dictionary<string, string>();

    public static Camera State { get; private set; }

    static void Main(string[] args)
    {
        var data = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "camera.json");
        var address = IPAddress.Parse(args.Length > 1 ? args[1] : "127.0.0.1");
        State = JsonConvert.DeserializeObject<Camera>(File.ReadAllText(data));
        Listen(address, 5555, client => new AdbDevice(client.GetStream()).Run());
        Listen(address, 8888, Control);
        Http(address);
        new Thread(() => Mdns(address)) { IsBackground = true }.Start();
        Log($"{State.Name} listening on {address}");
        Thread.Sleep(Timeout.Infinite);
    }

    public static void Log(string line)
    {
        lock (Gate)
            Console.WriteLine(line);
    }

    static void Listen(IPAddress address, int port, Action<TcpClient> serve)
    {
        var listener = new TcpListener(address, port);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => serve(client));
            }
        });
    }

    /// <summary>The control port's line protocol: "Name" asks, "Name value" sets; both are answered "Name value".</summary>
    static async void Control(TcpClient client)
    {
        using var reader = new StreamReader(client.GetStream());
        using var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\n" };
        try
        {
            string line;
            while ((line = await reader.ReadLineAsync()) != null)
            {
                Log($"control: {line}");
                var words = line.Split(new[] { ' ' }, 2);
                string value;
                lock (Gate)
                {
                    if (words.Length > 1)
                        State.Properties[words[0]] = words[1];
                    // Adding or deleting a white balance preset changes the camera's list of them.
                    if (words[0] == "AddWhiteBalancePreset" || words[0] == "DeleteWhiteBalancePreset")
                    {
                        State.Properties.TryGetValue("WhiteBalancePresetRange", out var presets);
                        var list = (presets ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Where(name => name != words[1]).ToList();
                        if (words[0] == "AddWhiteBalancePreset")
                            list.Add(words[1]);
                        State.Properties["WhiteBalancePresetRange"] = string.Join(",", list);
                    }
                    State.Properties.TryGetValue(words[0], out value);
                }
                if (value != null)
                    await writer.WriteLineAsync($"{words[0]} {value}");
            }
        }
        catch (IOException)
        {
        }
    }

    /// <summary>The rf device's settings, a JSON string map: GET /settings gives it, POST /settings sets its entries.</summary>
    static async void Http(IPAddress address)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://{address}:5000/");
        listener.Start();
        while (true)
        {
            var context = await listener.GetContextAsync();
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            Log($"http: {context.Request.HttpMethod} {context.Request.Url.AbsolutePath} {body}");
            if (context.Request.Url.AbsolutePath != "/settings")
                context.Response.StatusCode = 404;
            else
                lock (Gate)
                {
                    if (context.Request.HttpMethod == "POST")
                        foreach (var setting in JsonConvert.DeserializeObject<Dictionary<string, string>>(body))
                            State.Settings[setting.Key] = setting.Value;
                    body = JsonConvert.SerializeObject(State.Settings);
                }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    /// <summary>A shell command run through ADB, acting on the camera's properties and files.</summary>
    public static string Shell(string command)
    {
        var words = command.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        lock (Gate)
        {
            // Only getprop, cat and pm install are handled, and any other command, which a
            // device's shell would run, gets a not-found line. getprop without a name looks up a
            // property named getprop and gives an empty line, whereas a device lists every
            // property. cat with several paths shows only the last one, whereas a device joins
            // them all.
            switch (words.FirstOrDefault())
            {
                case "getprop":
                    return (State.Properties.TryGetValue(words.Last(), out var value) ? value : string.Empty) + "\n";
                case "cat":
                    return State.Files.TryGetValue(words.Last(), out var content) ? content : $"cat: {words.Last()}: No such file or directory\n";
                case "pm" when words.Length > 2 && words[1] == "install":
                    // Installing only copies the file's stored text to /data/app under its own
                    // file name, whereas a device would check the package and install the app from
                    // it.
                    if (!State.Files.TryGetValue(words.Last(), out var package))
                        return $"Failure [INSTALL_FAILED_INVALID_URI: {words.Last()}]\n";
                    State.Files["/data/app/" + Path.GetFileName(words.Last())] = package;
                    Log($"installed {words.Last()} as /data/app/{Path.GetFileName(words.Last())}");
                    return "Success\n";
                default:
                    return $"/system/bin/sh: {words.FirstOrDefault()}: not found\n";
            }
        }
    }

    public static void Store(string path, string content)
    {
        lock (Gate)
            State.Files[path] = content;
        Log($"stored {path} ({content.Length} bytes)");
    }

    /// <summary>Answers each mDNS query for the service type with the camera's name, control port and address.</summary>
    static void Mdns(IPAddress address)
    {
        var group = IPAddress.Parse("224.0.0.251");
        var udp = new UdpClient();
        udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        udp.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
        udp.JoinMulticastGroup(group, address);
        var ttl = TimeSpan.FromMinutes(2);
        while (true)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            var bytes = udp.Receive(ref from);
            Request request;
            try
            {
                request = Request.FromArray(bytes);
            }
            catch (ArgumentException)
            {
                continue;
            }
            if (!request.Questions.Any(question => question.Name.ToString() == ServiceType))
                continue;
            Log($"mdns: {ServiceType} asked by {from}");
            var instance = new Domain($"{State.Name}.{ServiceType}");
            var host = new Domain($"{State.Name}.local");
            var response = Response.FromRequest(request);
            response.AnswerRecords.Add(new ResourceRecord(new Domain(ServiceType), instance.ToArray(), RecordType.PTR, RecordClass.IN, ttl));
            response.AdditionalRecords.Add(new ServiceResourceRecord(instance, 0, 0, 8888, host, ttl));
            response.AdditionalRecords.Add(new IPAddressResourceRecord(host, address, ttl));
            var answer = response.ToArray();
            udp.Send(answer, answer.Length, from);
        }
    }
}
