/*
 * On Linux only, this tests the nginx configuration and then either reloads a running nginx or
 * resets and starts it before confirming it is active. Each sudo step throws
 * InvalidOperationException on a non-zero exit code.
 */
using PrisaVan.Interfaces;

namespace PrisaVan.Services;

internal static class NginxAktivierung
{
    internal static async Task AnwendenAsync(IOsToolsService osTools,CancellationToken ct=default)
    {
        if(!osTools.IsLinux)return;
        await Ausfuehren("/usr/bin/nginx","-t"); // Konfiguration VOR dem Laden pruefen

        ct.ThrowIfCancellationRequested();
        // Called directly rather than through Ausfuehren, so a non-zero exit selects the start
        // path instead of throwing.
        var aktiv=await osTools.RunProgAsync("/usr/bin/sudo",["systemctl","is-active","nginx"]);
        if(aktiv.ExitCode==0)await Ausfuehren("systemctl","reload","nginx");
        else
        {
            // Ein frueherer Systemd-Fehlschlag kann die Unit in eine Sperre versetzen. Vorher Fehlerstatus loeschen.
            await Ausfuehren("systemctl","reset-failed","nginx");
            await Ausfuehren("systemctl","start","nginx");
        }

        // If nginx is still not active, this throws.
        await Ausfuehren("systemctl","is-active","nginx");
        async Task Ausfuehren(params string[] args)
        {
            ct.ThrowIfCancellationRequested();
            var ergebnis=await osTools.RunProgAsync("/usr/bin/sudo",[.. args]);
            if(ergebnis.ExitCode!=0)
                throw new InvalidOperationException($"nginx: {string.Join(" ",args)} fehlgeschlagen (Exit {ergebnis.ExitCode}): {ergebnis.Error}");
        }
    }
}
