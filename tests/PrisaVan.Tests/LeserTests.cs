/*
 * Tests the card readers. A socat pty pair lets the running program exchange BRP frames with a
 * scripted device. A fake PC/SC stack feeds NfcPcscdService directly. The pure helpers for ID
 * formatting, BRP frames and HID packing are checked with fixed bytes. Warte polls a condition for
 * about ten seconds and then asserts it.
 */
using System.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PCSC;
using PCSC.Monitoring;
using PrisaVan.Interfaces;
using PrisaVan.Services;

namespace PrisaVan.Tests;

/// <summary>socat-pty-Paar: Anlage fuer das Programm, Gegenstelle fuer den Test.</summary>
public sealed class Pty : IDisposable
{
    private readonly Process _socat;
    private readonly string _ordner = Directory.CreateTempSubdirectory("prisavan-pty-").FullName;
    public string Anlage { get; }
    public FileStream Gegenstelle { get; }

    public Pty()
    {
        // Links two raw ptys without echo to a and b, then waits up to 100 × 50 ms for both links.
        _socat = Process.Start("socat", $"pty,raw,echo=0,link={_ordner}/a pty,raw,echo=0,link={_ordner}/b");
        for (var i = 0; i < 100 && !(File.Exists($"{_ordner}/a") && File.Exists($"{_ordner}/b")); i++) Thread.Sleep(50);
        // The program gets the resolved device path, not the link.
        Anlage = File.ResolveLinkTarget($"{_ordner}/a", true)!.FullName;
        // Buffer size 0 keeps every read and write unbuffered, so each frame reaches the pty at
        // once.
        Gegenstelle = new FileStream($"{_ordner}/b", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 0);
    }

    public byte[] Lies(int n)
    {
        var b = new byte[n];
        // Blocks until n bytes arrive; end of stream throws EndOfStreamException, which the device
        // loop catches.
        Gegenstelle.ReadExactly(b);
        return b;
    }

    public void Dispose()
    {
        // After socat is killed and the stream closed, the device loop's pending read ends with
        // one of the exceptions it catches.
        _socat.Kill();
        Gegenstelle.Dispose();
        Directory.Delete(_ordner, true);
    }
}

[Collection("Programm")]
public class LeserTests(ProgrammFixture programm)
{
    /// <summary>BRP-Antwort; ein Fehler setzt Bit 7 der Flags und traegt den Status.</summary>
    private static byte[] Antwort(ushort cmd, byte[] nutzlast, bool fehler = false) =>
        [(byte)(fehler ? 0x8C : 0x0C), (byte)(cmd >> 8), (byte)cmd, (byte)nutzlast.Length, 0, .. nutzlast];

    [Fact]
    public async Task Programm_startet_die_Leser_Baltech_meldet_die_Karte_und_PCSC_keinen_Leser()
    {
        var leser = programm.Fabrik.Services.GetRequiredService<IEnumerable<INfcReader>>().ToList();
        // Registration order matters; indexes 0 and 1 are used below.
        Assert.Equal(["NfcPcscdService", "NfcBaltechService", "AddimatService"], leser.Select(l => l.GetType().Name));
        // Starts pcscd in the foreground only when none is running, and kills it in the finally
        // block.
        using var pcscd = Process.GetProcessesByName("pcscd").Any() ? null : Process.Start("pcscd", "-f");
        await Warte(() => File.Exists("/run/pcscd/pcscd.comm"));
        using var pty = new Pty();
        // karteDa switches the card answer. tastatur silences the device after the switch command.
        // gesetzt keeps the last set-value payload as hex.
        var karteDa = true;
        var tastatur = false;
        var gesetzt = "";
        var gesehen = new List<ushort>();
        _ = Task.Run(() =>
        {
            try
            {
                while (true)
                {
                    var kopf = pty.Lies(5);
                    var cmd = (ushort)(kopf[1] << 8 | kopf[2]);
                    // The payload length is little-endian in header bytes 3 and 4.
                    var nutzlast = pty.Lies(kopf[3] | kopf[4] << 8);
                    lock (gesehen) gesehen.Add(cmd);
                    // The 0x0003 command itself is still answered; every later command gets no
                    // reply.
                    if (tastatur) continue;
                    if (cmd == 0x0009) gesetzt = Convert.ToHexString(nutzlast);
                    tastatur = cmd == 0x0003;
                    // With a card, 0x0100 answers successfully; without one it sets the error
                    // flag. Any other command gets the four-byte ID.
                    pty.Gegenstelle.Write(cmd switch
                    {
                        0x0004 => Antwort(cmd, "ID-ENGINE Z 12345678"u8.ToArray()),
                        0x0100 when karteDa => Antwort(cmd, [0x10]),
                        0x0100 => Antwort(cmd, [0x01], fehler: true),
                        _ => Antwort(cmd, [0x04, 0xA1, 0xB2, 0xC3]),
                    });
                }
            }
            catch (Exception e) when (e is IOException or EndOfStreamException or ObjectDisposedException) { }
        });
        var config = programm.Fabrik.Services.GetRequiredService<IConfigService>();
        // Enables both readers and points the port at the pty; the finally block resets all three
        // values.
        config.Update(c => { c.NfcBaltech = true; c.BaltechComport = pty.Anlage; c.NfcPcsc = true; });
        try
        {
            var baltech = leser[1];
            // The default four-byte answer appears as lowercase hex.
            await Warte(() => baltech.CurrentSerial == "04a1b2c3");
            Assert.Equal((true, "Brp"), (baltech.HaveCardReader, baltech.ReaderMode));
            karteDa = false;
            // "0" stands for no card.
            await Warte(() => baltech.CurrentSerial == "0");
            // Polling produces only these three commands.
            lock (gesehen) Assert.Equal([0x0004, 0x0100, 0x0101], gesehen.Distinct());

            // Tastatur: Protokolle 2B, 05 und Neustart; zurueck nur ueber HID (hier keiner).
            Assert.True(await baltech.SwitchToKeyboardModeAsync());
            Assert.Equal(("020203022B05", "KeyboardEmulation"), (gesetzt, baltech.ReaderMode));
            // The silent device makes the switch back fail, and the mode falls to Unknown.
            Assert.Equal((false, "Unknown"), (await baltech.SwitchToBrpModeAsync(), baltech.ReaderMode));

            // The log list is locked because the program writes to it concurrently.
            await Warte(() => { lock (programm.Protokoll) return programm.Protokoll.Any(z => z.StartsWith("No PC/SC readers found")); });
            Assert.False(leser[0].HaveCardReader);
        }
        finally
        {
            config.Update(c => { c.NfcBaltech = false; c.BaltechComport = ""; c.NfcPcsc = false; });
            pcscd?.Kill();
        }
    }

    /// <summary>PC/SC-Leser, Karte und Ueberwachung in einem.</summary>
    private sealed class Leser : IContextFactory, ISCardContext, ICardReader, IMonitorFactory, ISCardMonitor
    {
        public byte[] Antwort = [];
        public byte[] Gesendet = [];
        public event EventHandler<CardStatusEventArgs>? CardInserted, CardRemoved;
        public event EventHandler<PCSC.Exceptions.PCSCException>? MonitorException;
        public ISCardContext Establish(SCardScope scope) => this;
        public string[] GetReaders() => ["Leser 0"];
        public ICardReader ConnectReader(string name, SCardShareMode mode, SCardProtocol protokoll) => this;
        /// <summary>
        /// Copies the preset answer into the receive buffer and returns its length.
        /// </summary>
        public int Transmit(byte[] senden, byte[] empfangen)
        {
            Gesendet = senden;
            Antwort.CopyTo(empfangen, 0);
            return Antwort.Length;
        }
        public ISCardMonitor Create(SCardScope scope) => this;
        public void Start(string[] namen) { }
        public void Cancel() { }
        public void Dispose() { }
        public void Melde(bool da) => (da ? CardInserted : CardRemoved)?.Invoke(this, new("Leser 0"));
    }

    /// <summary>
    /// Mode 0 sends FFCA000000 and keeps the bytes before the 9000 status. Mode 1 sends 0000 and is
    /// expected to keep bytes 4–7 (11223344). Status 6A82 or a bare 9000 gives "0".
    /// </summary>
    [Theory]
    [InlineData(0, "04A1B2C39000", "FFCA000000", "04a1b2c3")]
    [InlineData(1, "AABBCC112233449000", "0000", "11223344")]
    [InlineData(0, "04A1B2C36A82", "FFCA000000", "0")]
    [InlineData(0, "9000", "FFCA000000", "0")]
    public void PCSC_Karte_wird_zur_Kennung_nach_NfcMode(int modus, string antwort, string kommando, string erwartet)
    {
        var datei = Path.GetTempFileName();
        File.WriteAllText(datei, $$"""{"NfcPcsc":true,"NfcMode":{{modus}}}""");
        var leser = new Leser();
        using var config = new ConfigService(NullLogger<ConfigService>.Instance, datei);
        // The fake serves as both context and monitor factory.
        using var dienst = new NfcPcscdService(NullLogger<NfcPcscdService>.Instance, config, null!, true, leser, leser);
        leser.Antwort = Convert.FromHexString(antwort);
        leser.Melde(true);
        Assert.Equal(kommando, Convert.ToHexString(leser.Gesendet));
        Assert.Equal(erwartet, dienst.CurrentSerial);
        leser.Melde(false);
        Assert.Equal("0", dienst.CurrentSerial);
        File.Delete(datei);
    }

    /// <summary>
    /// Mode 0 reads 0102 little-endian (0x0201 = 513) and mode 1 big-endian (0x0102 = 258). Ten ff
    /// bytes, 2^80 − 1, are expected with only about 17 significant digits. Mode 2 with zah true
    /// reverses the bytes in uppercase.
    /// </summary>
    [Theory]
    [InlineData("0102", 0, false, false, "513")]
    [InlineData("0102", 1, false, false, "258")]
    [InlineData("ffffffffffffffffffff", 1, false, false, "1208925819614629200000000")]
    [InlineData("a1b2c3d4", 2, true, false, "D4C3B2A1")]
    public void Kennung_im_Ausgabeformat(string hex, int modus, bool zah, bool roh, string erwartet) =>
        Assert.Equal(erwartet, NfcKartenIdFormat.Ausgabe(hex, modus, zah, roh));

    [Theory]
    [InlineData("0C0004020041420004", false, 0, "4142")]
    [InlineData("8C01000100010100", true, 1, "")]
    [InlineData("002801070108", false, 0, "07")]
    [InlineData("0C00040200410004", null, 0, "")]
    [InlineData("0C000500000004", null, 0, "")]
    public void BRP_Antwort_wird_gelesen(string rahmen, bool? fehler, byte status, string nutzlast)
    {
        var bytes = Convert.FromHexString(rahmen);
        // The last two bytes of each row hold the command the reader expects; the rest is the
        // frame. A null fehler means LeseAntwort is expected to return null.
        var cmd = (ushort)(bytes[^2] << 8 | bytes[^1]);
        var antwort = BaltechBrp.LeseAntwort(bytes[..^2], cmd);
        Assert.Equal(fehler, antwort?.Fehler);
        if (antwort is { } a) Assert.Equal((status, nutzlast), (a.Status, Convert.ToHexString(a.Nutzlast)));
    }

    [Fact]
    public void BRP_Rahmen_Kommando_vorn_hoch_Laenge_vorn_niedrig()
    {
        Assert.Equal("0C00040000", Convert.ToHexString(BaltechBrp.Rahmen(BaltechBrp.SysGetInfo, [])));
        // 300 bytes is 0x012C, so the length bytes come out as 2C 01.
        Assert.Equal("0C00092C01", Convert.ToHexString(BaltechBrp.Rahmen(BaltechBrp.SysCfgSetValue, new byte[300])[..5]));
    }

    [Fact]
    public void HID_Rahmen_gehen_in_die_Groesse_des_Output_Reports()
    {
        // Report 1 des Deskriptors: 14 Byte Input (0x81), 30 Byte Output (0x91).
        var groessen = BaltechBrp.LeseDeskriptor(Convert.FromHexString("85017508950E8102951E9102"))!;
        // The five-byte frame is padded to the full output report, giving the report-ID byte plus
        // 30.
        Assert.Equal(1 + 30, BaltechBrp.Verpacke(BaltechBrp.Rahmen(BaltechBrp.SysGetInfo, []), groessen).Length);
    }

    internal static async Task Warte(Func<bool> bedingung)
    {
        // Up to 100 checks 100 ms apart, then one final assertion, so a timeout fails with the
        // condition false.
        for (var i = 0; i < 100 && !bedingung(); i++) await Task.Delay(100);
        Assert.True(bedingung());
    }
}
