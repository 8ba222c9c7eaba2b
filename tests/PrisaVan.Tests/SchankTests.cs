using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.Schank;

namespace PrisaVan.Tests;

[Collection("Programm")]
public class SchankTests(ProgrammFixture programm)
{
    private static int FreierPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public async Task Anlage_bucht_an_die_Kasse_und_die_Kasse_an_die_Anlage()
    {
        // Die Kasse: ein eigener HTTP-Empfaenger.
        var kassePort = FreierPort();
        using var kasse = new HttpListener();
        kasse.Prefixes.Add($"http://127.0.0.1:{kassePort}/");
        kasse.Start();
        var kasseBekam = kasse.GetContextAsync().ContinueWith(t =>
        {
            var url = t.Result.Request.Url!.PathAndQuery;
            t.Result.Response.Close();
            return url;
        });

        // Die Anlage (Gruber) am UDP-Port 28001: auf ENQ eine Buchung, bis sie bestaetigt ist; Buchungen der
        // Kasse (STX ... ETX Pruefsumme) bestaetigt sie mit ACK.
        using var anlage = new UdpClient(new IPEndPoint(IPAddress.Loopback, 28001));
        var offen = true;
        var empfangen = new TaskCompletionSource<string>();
        _ = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var paket = await anlage.ReceiveAsync();
                    var b = paket.Buffer;
                    if (b[0] == 0x06) offen = false;
                    if (b[0] == 0x02)
                    {
                        var stimmt = b[^1] == b[1..^1].Aggregate((byte)0, (x, y) => (byte)(x ^ y));
                        empfangen.TrySetResult(stimmt ? Encoding.ASCII.GetString(b[1..^2]) : "Pruefsumme falsch");
                    }
                    byte[] antwort = b[0] == 0x05 ? (offen ? [0x02, .. "0007x01200042y00001"u8] : [0x15]) : [0x06];
                    await anlage.SendAsync(antwort, paket.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException) { }
        });

        var boxPort = FreierPort();
        var config = programm.Fabrik.Services.GetRequiredService<IConfigService>();
        config.Update(c =>
        {
            c.SchankCount = 1;
            c.Schankanlagen = [new SchankConfig { Name = "Theke", TcpPort = boxPort, ComDevice = "udp",
                Server = "127.0.0.1", Protokoll = "Gruber", ZenronoUrl = $"127.0.0.1:{kassePort}", CheckUmsatz = true }];
        });
        try
        {
            var kasseUrl = await kasseBekam.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("/rest/gastro/schank?p=42&k=7&t=12&c=1", kasseUrl);

            using var box = new HttpClient();
            var antwort = await box.PostAsync($"http://127.0.0.1:{boxPort}/schank",
                new StringContent("""[{"PLU":42,"Kellner":7,"Count":2}]"""));
            Assert.Contains("true", await antwort.Content.ReadAsStringAsync());
            Assert.Equal("b0070042+000020000", await empfangen.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            var client = programm.Client();
            var liste = await client.GetStringAsync("/Schank/list");
            Assert.Contains($"\"BoxUrl\":\"http://localhost:{boxPort}/\"", liste);
            Assert.Contains("\"Protokoll\":\"Gruber\"", liste);
            await LeserTests.Warte(() => client.GetStringAsync("/Schank/status").Result.Contains("\"FromServer\":1,"));
            Assert.Contains("\"ToServer\":1,", await client.GetStringAsync("/Schank/status"));
        }
        finally
        {
            config.Update(c => c.Schankanlagen[0].Server = "");
        }
    }
}
