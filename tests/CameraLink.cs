using System;
using System.Linq;
using System.Net;
using System.Threading;
using SoldeNiaTools.Communicators;
using SoldeNiaTools.Extras.Messaging.Interfaces;
using SoldeNiaTools.Interfaces;
using SoldeNiaTools.Models;
using SoldeNiaTools.Settings.Interfaces;
using Xunit;

/// <summary>The camera stand-in for a test class, links to its control port, and the services that a front end hands in.</summary>
public sealed class CameraLink : IDisposable, IDispatcher, ISettingsService, IHelpService
{
    public CameraStandIn Camera { get; } = new CameraStandIn();

    public static SubCTCPClient Connect(SubCTCPClient link = null)
    {
        link ??= new SubCTCPClient();
        Assert.True(link.ConnectAsync(new EthernetAddress(IPAddress.Loopback, 8888, "Rayfin")).Result);
        return link;
    }

    public void Invoke(Action action)
    {
        lock (this)
            action();
    }

    public static void Eventually(Func<bool> condition)
    {
        for (var tries = 0; tries < 50 && !condition(); tries++)
            Thread.Sleep(100);
        Assert.True(condition());
    }

    int mark;

    /// <summary>Where the log of the test that starts now begins.</summary>
    public void Mark() => mark = Camera.Log.Length;

    /// <summary>Waits until the camera has logged the line as often as given since the mark.</summary>
    public void Received(string line, int times = 1)
    {
        int Count() => Camera.Log.Substring(mark).Split('\n').Count(logged => logged == line);
        for (var tries = 0; tries < 50 && Count() < times; tries++)
            Thread.Sleep(100);
        Assert.True(Count() == times, $"{line} logged {Count()} times:\n{Camera.Log}");
    }

    public void Dispose() => Camera.Dispose();
}
