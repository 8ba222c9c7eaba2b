// Platzhalter fuer die anderen Programme der Box und die Cloud-Hosts, die PrisaVan aufruft: EIN kleines
// Web-Programm, das auf den Adressen all dieser Gegenstellen horcht. Jede Gegenstelle (eine Datei hier)
// bindet ihre Routen an ihren eigenen Port, so teilen sich gleiche Pfade keine Antwort.
// Adressen: --urls "http://127.0.0.1:3040;..." oder ASPNETCORE_URLS; ohne Angabe die Vorgabe unten.
namespace Gegenstellen;

public static class Programm
{
    /// <summary>Die Adressen, die PrisaVan anspricht, solange --urls nichts anderes sagt.</summary>
    public static readonly string[] VorgabeAdressen = [Kern.Adresse];

    public static void Main(string[] args) => Bauen(args).Run();

    /// <summary>Baut das Programm (auch fuer Tests, die es im selben Prozess starten).</summary>
    public static WebApplication Bauen(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls(string.Join(';', VorgabeAdressen));
        builder.Services.AddSingleton<KernPki>();

        var app = builder.Build();
        Kern.Abbilden(app);
        return app;
    }
}
