/*
 * Opens a device's TCP port while a progress dialog is shown. The dialog is handed a way to hook
 * PortOpened, and the port is tried up to three times on a worker thread. PortOpened is raised
 * once the attempts end, whether or not one of them succeeded.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using SoldeNiaRayfinControl;
using SoldeNiaTools.Extras.Communicators;
using SoldeNiaTools.SubCUI.Controls;

public static class ConnectionHelper
{
    public static event EventHandler? PortOpened;
    public static async void OpenPortTaskAsync(IPAddress ip)
    {
        // The dialog registers its own handler on PortOpened so it can react once the port
        // attempts finish; the handler is removed after that.
        EventHandler? opened = null;
        var progress = new UpdateProgressDialog(handler => PortOpened += opened = handler) { StatusText = Tools.PortOpeningText };
        progress.Show();
        await OpenPortAsync(progress, ip);
        PortOpened -= opened;
    }
    static async Task OpenPortAsync(UpdateProgressDialog progress, IPAddress ip)
    {
        await Task.Run(async () =>
        {
            var attempt = 0;
            // The loop stops after the first attempt whose first shell reply line matches, or
            // after three tries.
            for (var opened = false; attempt < 3 && !opened; attempt++)
            {
                ADB.OpenTcpPort(Tools.Port, ip);
                if (ADB.Shell("<shell-command>", ip)[0].Equals("<expected-reply>"))
                {
                    opened = true;
                }
            }
        });
        PortOpened?.Invoke(null, new EventArgs());
    }
}
