// Platzhalter fuer die anderen Programme der Box und die Cloud-Hosts, die PrisaVan aufruft: EIN kleines
// Web-Programm, das auf den Adressen all dieser Gegenstellen horcht. Jede Gegenstelle (eine Datei hier)
// bindet ihre Routen an ihren eigenen Port, so teilen sich gleiche Pfade keine Antwort.
// Adressen: --urls "http://127.0.0.1:3040;..." oder ASPNETCORE_URLS; ohne Angabe die Vorgabe unten.
namespace Gegenstellen;

public static class Programm
{
    /// <summary>Die Adressen, die PrisaVan anspricht, solange --urls nichts anderes sagt.</summary>
    public static readonly string[] VorgabeAdressen = [Kern.Adresse, Kassenserver.Adresse, Lizenzserver.Adresse, Updateserver.Adresse, AgentCloud.Adresse, WhatsAppBruecke.Adresse, Demo.Adresse];

    public static void Main(string[] args) => Bauen(args).Run();

    /// <summary>Baut das Programm (auch fuer Tests, die es im selben Prozess starten).</summary>
    public static WebApplication Bauen(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(string.Join(';', VorgabeAdressen));
        builder.Services.AddSingleton<KernPki>();
        builder.Services.AddSingleton(Tse.Aus(builder.Configuration));
        builder.Services.AddSingleton<Kassenserver.Kopplungen>();
        AgentCloud.Dienste(builder.Services, builder.Configuration);
        // https-Adressen (der Kassenserver) mit einem selbst erzeugten Zertifikat.
        var zertifikat = Kassenserver.Zertifikat();
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = zertifikat));

        var app = builder.Build();
        Kern.Abbilden(app);
        Tse.Abbilden(app);
        Kassenserver.Abbilden(app);
        Lizenzserver.Abbilden(app);
        Telemetrie.Abbilden(app);
        Betriebsruhe.Abbilden(app);
        Updateserver.Abbilden(app);
        AgentCloud.Abbilden(app);
        WhatsAppBruecke.Abbilden(app);
        Migration.Abbilden(app);
        Demo.Abbilden(app);
        return app;
    }
}
