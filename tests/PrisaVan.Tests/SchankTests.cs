/*
 * Tests the Schank bridge in two ways. End to end, it runs through the running program against a
 * UDP device on loopback port 28001, with an HttpListener acting as the register. Per protocol
 * class, it uses a scripted port handler that records each sent frame as hex and answers from a
 * queue. The end-to-end test configures one installation through IConfigService and clears its
 * server afterwards, even when an assertion fails.
 */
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
    /// <summary>
    /// Binding to port 0 lets the OS pick a free port. The socket closes on return, so the port is
    /// only likely to still be free when used.
    /// </summary>
    private static int FreierPort()
    {
        using var s = new Socket(SocketType.Stream, ProtocolType.Tcp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task Anlage_bucht_an_die_Kasse_und_die_Kasse_an_die_Anlage()
    {
        var kassePort = FreierPort();
        using var kasse = new HttpListener();
        kasse.Prefixes.Add($"http://127.0.0.1:{kassePort}/");
        kasse.Start();
        // The listener waits before the config change, so the first forwarded booking is not
        // missed.
        var kasseBekam = kasse.GetContextAsync();

        // Die Anlage (Gruber, UDP 28001): auf ENQ eine Buchung, bis ACK kommt; Buchungen bestaetigt sie.
        using var anlage = new UdpClient(new IPEndPoint(IPAddress.Loopback, 28001));
        // offen stays true until the device receives ACK (0x06). After that, ENQ (0x05) is
        // answered with NAK (0x15) instead of the booking again.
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
                        // An STX (0x02) frame passes when its last byte equals the XOR of every
                        // byte between the first and the last. The recorded text drops the first
                        // byte and the last two; on a mismatch, "?" is recorded.
                        var stimmt = b[^1] == b[1..^1].Aggregate((byte)0, (x, y) => (byte)(x ^ y));
                        empfangen.TrySetResult(stimmt ? Encoding.ASCII.GetString(b[1..^2]) : "?");
                    }
                    // ENQ gets either the booking or NAK; any other packet is answered with ACK.
                    byte[] antwort = b[0] == 0x05 ? (offen ? [0x02, .. "0007x01200042+00003"u8] : [0x15]) : [0x06];
                    await anlage.SendAsync(antwort, paket.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException) { }
        });

        var boxPort = FreierPort();
        var config = programm.Fabrik.Services.GetRequiredService<IConfigService>();
        // The box takes bookings over HTTP on TcpPort and forwards device bookings to the register
        // at ZenronoUrl. The test then only waits on the listener.
        config.Update(c =>
        {
            c.SchankCount = 1;
            c.Schankanlagen = [new SchankConfig { Name = "Theke", TcpPort = boxPort, ComDevice = "udp",
                Server = "127.0.0.1", Protokoll = "Gruber", ZenronoUrl = $"127.0.0.1:{kassePort}", CheckUmsatz = true }];
        });
        try
        {
            // Gives the device's booking up to ten seconds to reach the register as a request
            // carrying the booking fields in its query.
            var bei = await kasseBekam.WaitAsync(TimeSpan.FromSeconds(10));
            bei.Response.Close();
            Assert.Equal("/rest/gastro/schank?p=42&k=7&t=12&c=3", bei.Request.Url!.PathAndQuery);

            using var box = new HttpClient();
            var antwort = await box.PostAsync($"http://127.0.0.1:{boxPort}/schank",
                new StringContent("""[{"PLU":42,"Kellner":7,"Count":2}]"""));
            Assert.Contains("true", await antwort.Content.ReadAsStringAsync());
            // The register's booking reached the device in a frame whose checksum matched;
            // otherwise the recorded text would be "?".
            Assert.Equal("b0070042+000020000", await empfangen.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            var client = programm.Client();
            Assert.Contains($"\"BoxUrl\":\"http://localhost:{boxPort}/\"", await client.GetStringAsync("/Schank/list"));
            // The counters update asynchronously, so the status is polled until FromServer reaches
            // 1.
            await LeserTests.Warte(() => client.GetStringAsync("/Schank/status").Result.Contains("\"FromServer\":1,"));
            Assert.Contains("\"ToServer\":1,", await client.GetStringAsync("/Schank/status"));
        }
        finally
        {
            // Runs even when an assertion fails, so the configured installation no longer points
            // at the closed device.
            config.Update(c => c.Schankanlagen[0].Server = "");
        }
    }

    /// <summary>Das Protokoll an einer Gegenstelle mit den Antworten (hex) der Reihe nach.</summary>
    private static ISchankProtocol Protokoll(string name, int modus, List<string> gesendet, params string[] antworten)
    {
        // CRCCheck is switched on only in mode 0.
        var config = new SchankConfig { Mode = modus, CRCCheck = modus == 0 };
        ISchankProtocol p = name switch
        {
            "Addimat" => new AddimatProtocol(NullLogger<AddimatProtocol>.Instance),
            "Gruber" => new GruberProtocol(NullLogger<GruberProtocol>.Instance),
            _ => new HogatronProtocol(NullLogger<HogatronProtocol>.Instance, config),
        };
        var rest = new Queue<string>(antworten);
        // Records each sent frame as hex and replies from the queue in order; once the queue is
        // empty, the reply is empty.
        p.SetPortHandler(d =>
        {
            gesendet.Add(Convert.ToHexString(d));
            return Task.FromResult(Convert.FromHexString(rest.Count > 0 ? rest.Dequeue() : ""));
        });
        return p;
    }

    /// <summary>
    /// Each row gives the protocol, mode, quantity, the device's replies, the frames expected in
    /// order, and whether the booking counts as accepted. Negative quantities and a refused reply
    /// are both covered.
    /// </summary>
    [Theory]
    [InlineData("Addimat", 0, -3, "06,06", "05,022F30303730303034322D30303030330333", true)]
    [InlineData("Addimat", 0, 2, "06,15", "05,022F30303730303034322B30303030320334", false)]
    [InlineData("Gruber", 0, 2, "06", "0262303037303034322B3030303032303030300349", true)]
    [InlineData("Hogatron", 0, 2, "52", "513030303230303730343252", true)]
    [InlineData("Hogatron", 0, -1, "66", "713030303130303730343271", true)]
    [InlineData("Hogatron", 1, 2, "46", "4B30303032303432", false)]
    public async Task Buchung_der_Kasse_geht_im_Rahmen_des_Protokolls_an_die_Anlage(
        string name, int modus, int anzahl, string antworten, string erwartet, bool angenommen)
    {
        var gesendet = new List<string>();
        var p = Protokoll(name, modus, gesendet, antworten.Split(','));
        Assert.Equal(angenommen, await p.SendBookingAsync(new PluBooking { Kellner = 7, PLU = 42, Count = anzahl }));
        Assert.Equal(erwartet, string.Join(",", gesendet));
    }

    [Fact]
    public async Task Hogatron_ohne_Mengenfeld_bucht_Einheit_fuer_Einheit_und_wiederholt_nur_die_offenen()
    {
        var gesendet = new List<string>();
        // Replies are accept, refuse, accept, accept. With Count 3, the first call fails on the
        // second unit, and the second call sends only the two still open: four frames in total.
        var p = Protokoll("Hogatron", 2, gesendet, "52", "46", "52", "52");
        var buchung = new PluBooking { Kellner = 7, PLU = 42, Count = 3 };
        Assert.False(await p.SendBookingAsync(buchung));
        Assert.True(await p.SendBookingAsync(buchung));
        Assert.Equal("4B303432,4B303432,4B303432,4B303432", string.Join(",", gesendet));
    }

    [Theory]
    [InlineData("Addimat", "06,023030373030303132303030343230303030322D", "05,024B0348,06", -2)]
    [InlineData("Gruber", "0230303037783031323030303432793030303031", "05,06", 1)]
    [InlineData("Gruber", "02303030377830313230303034322D3030303033", "05,06", -3)]
    [InlineData("Hogatron", "303037303432303132", "45,52", 1)]
    public async Task Buchung_der_Anlage_wird_gelesen_und_bestaetigt(string name, string antworten, string erwartet, int anzahl)
    {
        var gesendet = new List<string>();
        // Every row runs in mode 2. Each protocol class raises its own BookingReceived event, so
        // the handler is attached by type.
        var p = Protokoll(name, 2, gesendet, antworten.Split(','));
        PluBooking? buchung = null;
        Action<PluBooking> gelesen = b => buchung = b;
        if (p is AddimatProtocol a) a.BookingReceived += gelesen;
        if (p is GruberProtocol g) g.BookingReceived += gelesen;
        if (p is HogatronProtocol h) h.BookingReceived += gelesen;
        Assert.True(await p.GetBookingsAsync());
        // The booking read must carry Kellner 7, PLU 42, Tisch 12 and the row's count, and the
        // frames sent must match the expected acknowledgements.
        Assert.Equal((7, 42, 12, anzahl), (buchung!.Kellner, buchung.PLU, buchung.Tisch, buchung.Count));
        Assert.Equal(erwartet, string.Join(",", gesendet));
    }
}
