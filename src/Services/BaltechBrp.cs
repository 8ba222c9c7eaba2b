using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace PrisaVan.Services;

/// <summary>
/// Baltech-Reader-Protokoll (BRP): Rahmen bauen und lesen, HID-Reports
/// verpacken und die Liste der Transportprotokolle konfigurieren.
/// </summary>
internal static class BaltechBrp
{
    // SYS-Kommandos (Seriell-Kapitel 4; HID-Kapitel 4.2).
    public const ushort SysReset = 0x0003;
    public const ushort SysGetInfo = 0x0004;
    public const ushort SysCfgGetValue = 0x0008;
    public const ushort SysCfgSetValue = 0x0009;

    public const ushort CfgKeyGeraetLauf = 0x0202;
    /// <summary>Die Liste der freigegebenen Transportprotokolle.</summary>
    public const byte CfgWertProtokolle = 0x03;
    private const byte KeyHoch = 0x02;
    private const byte KeyNieder = 0x02;

    public const byte BrpSerial = 0x03;
    public const byte BrpHid = 0x05;
    public const byte Tastatur = 0x2B;

    public const byte StatusCmdWork = 0x40;
    public const byte StatusCfgNichtGefunden = 0x03;
    public const byte StatusCfgZugriffVerweigert = 0x05;
    public const byte StatusCfgSicherheitscode = 0x0A;

    private const byte Flags = 0x0C;

    /// <summary>Verpackt ein Kommando im BRP-Rahmen (Kapitel 2.1).</summary>
    public static byte[] Rahmen(ushort cmd, ReadOnlySpan<byte> nutzlast)
    {
        var r = new byte[5 + nutzlast.Length];
        r[0] = Flags;
        r[1] = (byte)(cmd >> 8);
        r[2] = (byte)cmd;
        // The length is little-endian while the command above is big-endian. A 300-byte payload
        // gives 0x2C, 0x01.
        r[3] = (byte)nutzlast.Length;
        r[4] = (byte)(nutzlast.Length >> 8);
        nutzlast.CopyTo(r.AsSpan(5));

        return r;
    }

    /// <summary>Nutzlast zum Setzen der Liste der Transportprotokolle.</summary>
    public static byte[] ProtokolleSetzen(byte[] protokolle)
    {
        var n = new List<byte> { KeyHoch, KeyNieder, CfgWertProtokolle, (byte)protokolle.Length };
        n.AddRange(protokolle);

        return [.. n];
    }

    public static byte[] ProtokolleLesen() => [KeyHoch, KeyNieder, CfgWertProtokolle];

    /// <summary>
    /// Prüft eine Antwort auf OK/ERROR. <c>null</c>, wenn der Rahmen nicht
    /// vollständig ist oder zu einem anderen Kommando gehört.
    /// </summary>
    public static BrpAntwort? LeseAntwort(ReadOnlySpan<byte> r, ushort cmd)
    {
        if (r.Length < 1)
        {
            return null;
        }
        var b = r[0];
        var i = 1;
        ushort kommando;

        // Bit 2 of the flags byte selects a two-byte command code, and bit 3 selects a two-byte
        // length. The request frame always sets both (flags 0x0C).
        if ((b & 0b100) != 0)
        {
            if (r.Length < i + 2)
            {
                return null;
            }
            kommando = (ushort)((r[i] << 8) | r[i + 1]);
            i += 2;
        }
        else
        {
            if (r.Length < i + 1)
            {
                return null;
            }
            // Short command form packs the command into one byte: the top three bits move up by
            // three places and the low five bits stay. For example 0x28 gives 0x0108.
            kommando = (ushort)(((r[i] & 0b111_00000) << 3) | (r[i] & 0b11111));
            i += 1;
        }

        // Antworten auf andere Kommandos werden verworfen.
        if (kommando != cmd)
        {
            return null;
        }
        if (r.Length < i + 1)
        {
            return null;
        }
        int l = r[i++];
        // With bit 3 clear the length is one byte, so payloads above 255 bytes need the long form.
        if ((b & 0b1000) != 0)
        {
            if (r.Length < i + 1)
            {
                return null;
            }
            l |= r[i++] << 8;
        }
        if (r.Length < i + l)
        {
            return null;
        }
        var nutz = r.Slice(i, l);
        if ((b & 0b1000_0000) != 0)
        {
            // A response flagged as error carries only the status byte; an empty payload here
            // cannot hold it, so the frame is treated as incomplete.
            if (nutz.Length < 1)
            {
                return null;
            }

            return new BrpAntwort(true, nutz[0], Array.Empty<byte>());
        }

        return new BrpAntwort(false, 0, nutz.ToArray());
    }

    /// <summary>
    /// Setzt einen BRP-Rahmen in den kleinsten passenden HID-Report
    /// (Report-ID, Länge, Rahmen; Kapitel 4.2.1).
    /// </summary>
    public static byte[] Verpacke(byte[] rahmen, BaltechHidGroessen groessen)
    {
        // Sorting by size picks the smallest report that fits. The array is one byte longer than
        // the size, to hold the report ID in front.
        foreach (var (id, groesse) in groessen.Ausgabe.OrderBy(static kv => kv.Value))
        {
            // Two bytes are needed for the length field, so a 13-byte frame fits a 14-byte report
            // but a 13-byte frame does not fit a 12-byte one.
            if (groesse >= rahmen.Length + 2)
            {
                var r = new byte[1 + groesse];
                r[0] = id;
                r[1] = (byte)rahmen.Length;
                r[2] = (byte)(rahmen.Length >> 8);
                rahmen.CopyTo(r, 3);

                return r;
            }
        }

        throw new ArgumentException($"BRP-Rahmen mit {rahmen.Length} Byte passt in keinen HID-Report");
    }

    /// <summary>
    /// Entnimmt den BRP-Rahmen aus einem HID-Report. <c>null</c> bei
    /// unbekannter Report-ID, Länge 0 oder zu kurzem Report.
    /// </summary>
    public static byte[]? Entpacke(ReadOnlySpan<byte> report)
    {
        // Only report IDs 1 to 4 are accepted, the same range that LeseDeskriptor keeps.
        if (report.Length < 3 || report[0] is < 0x01 or > 0x04)
        {
            return null;
        }
        var l = report[1] | (report[2] << 8);
        // A stated length longer than the report means a truncated frame, and that is rejected
        // rather than read short.
        if (l == 0 || 3 + l > report.Length)
        {
            return null;
        }

        return report.Slice(3, l).ToArray();
    }

    /// <summary>
    /// <c>true</c>, wenn BRP-Seriell in der Protokollliste fehlt oder die
    /// Tastatur erst danach steht.
    /// </summary>
    public static bool BrauchtUmstellung(IReadOnlyList<byte> protokolle)
    {
        var brp = -1;
        var tastatur = -1;
        for (var i = 0; i < protokolle.Count; i++)
        {
            if (protokolle[i] == BrpSerial)
            {
                brp = i;
            }
            if (protokolle[i] == Tastatur)
            {
                tastatur = i;
            }
        }

        // Returns true when BRP-Seriell is missing or the keyboard comes after it. Where a
        // protocol appears twice, its last position counts. An empty list always needs changing.
        return brp < 0 || tastatur > brp;
    }

    /// <summary>
    /// Berechnet die Report-Größen aus dem HID-Report-Deskriptor
    /// (Kapitel 4.2.1). <c>null</c>, wenn Report 1 fehlt oder zu klein ist.
    /// </summary>
    public static BaltechHidGroessen? LeseDeskriptor(ReadOnlySpan<byte> d)
    {
        // Bit counts are rounded up to whole bytes: 7 bits of size times 8 of count is 56 bits,
        // which gives 7 bytes, and 57 bits would give 8.
        Dictionary<byte, int> Bytes(Dictionary<byte, int> bits) =>
            bits.Where(static kv => kv.Key is >= 1 and <= 4)
                .ToDictionary(static kv => kv.Key, static kv => (kv.Value + 7) / 8);

        var prefixe = new Dictionary<byte, int>();
        var ausgaben = new Dictionary<byte, int>();
        var stapel = new Stack<(int Groesse, int Anzahl, byte Id)>();
        int groesse = 0, anzahl = 0;
        byte id = 0;
        for (var i = 0; i < d.Length;)
        {
            var praefix = d[i];
            if (praefix == 0xFE) // Langes Item
            {
                if (i + 1 >= d.Length)
                {
                    break;
                }
                // A long item holds a data-length byte and a tag byte after its prefix, so it is
                // skipped by 3 plus that length.
                i += 3 + d[i + 1];

                continue;
            }
            // A size code of 3 means four data bytes, not three.
            var n = (praefix & 0b11) == 3 ? 4 : praefix & 0b11;
            // An item whose data would run past the end stops the parse, keeping what was counted
            // so far.
            if (i + n >= d.Length && n > 0)
            {
                break;
            }
            uint wert = 0;
            for (var k = 0; k < n; k++)
            {
                // Item data is little-endian.
                wert |= (uint)d[i + 1 + k] << (8 * k);
            }
            switch (praefix & 0b1111_1100)
            {
                case 0x74:
                    groesse = (int)wert;

                    break;
                case 0x94:
                    anzahl = (int)wert;

                    break;
                case 0x84:
                    id = (byte)wert;

                    break;
                // Push and Pop save and restore size, count and report ID, so a value set inside a
                // pushed block does not leak out of it.
                case 0xA4:
                    stapel.Push((groesse, anzahl, id));

                    break;
                case 0xB4:
                    if (stapel.Count > 0)
                    {
                        (groesse, anzahl, id) = stapel.Pop();
                    }

                    break;
                case 0x90:
                    // The sums run per report ID, so several main items in one report add
                    // together. Output items (0x90) give the sizes that frames are packed into, and
                    // Input items (0x80) the prefix sizes.
                    ausgaben[id] = ausgaben.GetValueOrDefault(id) + (groesse * anzahl);

                    break;
                case 0x80:
                    prefixe[id] = prefixe.GetValueOrDefault(id) + (groesse * anzahl);

                    break;
            }
            i += 1 + n;
        }
        var p = Bytes(prefixe);
        // Report 1 must hold at least 7 bytes; otherwise the descriptor is not used.
        if (!p.ContainsKey(1) || p[1] < 7)
        {
            return null;
        }

        return new BaltechHidGroessen(p, Bytes(ausgaben));
    }

    /// <summary>Hex-Ausgabe für das Protokoll.</summary>
    public static string Hex(ReadOnlySpan<byte> b) => Convert.ToHexString(b);

    /// <summary>
    /// These sizes are used when no descriptor is read. Each figure is 2 bytes below a power of
    /// two, which allows for the ID and length bytes.
    /// </summary>
    public static BaltechHidGroessen StandardGroessen { get; } = new(
        new Dictionary<byte, int> { [1] = 14, [2] = 62, [3] = 254, [4] = 1022 },
        new Dictionary<byte, int> { [1] = 14, [2] = 62, [3] = 254, [4] = 1022 });
}

/// <summary>
/// Antwort eines Lesegeräts auf ein BRP-Kommando (Seriell-Kapitel 2.2).
/// </summary>
/// <param name="Fehler">OK oder ERROR im Transportprotokoll.</param>
/// <param name="Status">Nur bei ERROR: Fehlerursache. Bei OK bleibt der Wert 0.</param>
/// <param name="Nutzlast">Nutzlast, bei ERROR leer.</param>
internal readonly record struct BrpAntwort(bool Fehler, byte Status, byte[] Nutzlast);

/// <summary>
/// Merker für die bereits umgestellten Lesegeräte.
/// </summary>
internal sealed class BaltechUmstellMerker
{
    private readonly string _pfad;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;
    private Zustand _zustand;
    private readonly object _sperre = new();

    public BaltechUmstellMerker(string pfad, Microsoft.Extensions.Logging.ILogger logger)
    {
        _pfad = pfad;
        _logger = logger;
        _zustand = Lade();
    }

    public static BaltechUmstellMerker Standard(Microsoft.Extensions.Logging.ILogger logger) =>
        new(Path.Combine(AppPaths.DataDir, "baltech-hid-umstellung.json"), logger);

    public string Pfad => _pfad;

    /// <summary>Ist die Umstellung auf HID-Tastatur gewünscht.</summary>
    public bool TastaturGewuenscht
    {
        get
        {
            lock (_sperre)
            {
                return _zustand.TastaturGewuenscht;
            }
        }
    }

    public LeserEintrag? Eintrag(string kennung)
    {
        lock (_sperre)
        {
            return _zustand.Leser.GetValueOrDefault(kennung);
        }
    }

    public void SetzeTastaturGewuenscht(bool gewuenscht)
    {
        lock (_sperre)
        {
            // Nothing is written when the value is unchanged, as long as the file already exists.
            // A missing file is created even without a change.
            if (_zustand.TastaturGewuenscht == gewuenscht && File.Exists(_pfad))
            {
                return;
            }
            _zustand.TastaturGewuenscht = gewuenscht;
            Speichere();
        }
    }

    public void Vermerke(string kennung, LeserEintrag eintrag)
    {
        lock (_sperre)
        {
            _zustand.Leser[kennung] = eintrag;
            Speichere();
        }
    }

    private Zustand Lade()
    {
        try
        {
            if (File.Exists(_pfad))
            {
                // Any read or parse error, and a JSON null, both give a fresh state, so a damaged
                // file loses all stored entries.
                return JsonSerializer.Deserialize<Zustand>(File.ReadAllText(_pfad)) ?? new Zustand();
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Baltech-Umstellmerker {Pfad} unlesbar — beginne neu", _pfad);
        }

        return new Zustand();
    }

    private void Speichere()
    {
        // Creates the folder so the first save can succeed.
        var dir = Path.GetDirectoryName(_pfad);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        ZustandsDatei.Schreibe(_pfad, JsonSerializer.Serialize(_zustand), _logger);
    }

    private sealed class Zustand
    {
        public bool TastaturGewuenscht { get; set; }
        public Dictionary<string, LeserEintrag> Leser { get; set; } = new();
    }

    /// <summary>Letzter Stand eines Lesegeräts.</summary>
    /// <param name="Umstellungen">Zählt die Umstellungen.</param>
    /// <param name="AlterWert">Der Protokollwert, den der Leser zuvor trug.</param>
    /// <param name="Verweigert">Der Leser verweigert die Schreibvorgänge.</param>
    internal sealed record LeserEintrag(int Umstellungen, DateTime LetzteUtc, string AlterWert, bool Verweigert);
}
