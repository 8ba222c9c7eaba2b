/*
 * Checks the static rules behind the admin protection by calling the policy methods directly with
 * fixed inputs. It covers which client addresses pass, which path and method pairs count as
 * destructive or map to a protected route, when the origin and fetch-site values make a request
 * foreign, and which origins the cashier routes accept.
 */
using System.Net;
using PrisaVan.Middleware;

namespace PrisaVan.Tests;

/// <summary>Die Regeln hinter dem Admin-Schutz: Netze, Herkunft, Kassenwege.</summary>
public class HerkunftTests
{
    [Fact]
    public void Netz_erlaubt_Loopback_und_eigene_Netze_aber_keine_Nullmaske()
    {
        var eigene = new[] { new AdminZugriffPolicy.Netz(IPAddress.Parse("192.168.5.10"), IPAddress.Parse("255.255.255.0")) };
        // An entry with an all-zero mask would cover every address, yet the assertion below
        // expects it to admit nothing beyond loopback.
        var alles = new[] { new AdminZugriffPolicy.Netz(IPAddress.Parse("10.0.0.1"), IPAddress.Any) };

        // Loopback passes even when the network list is empty.
        Assert.True(AdminZugriffPolicy.IstErlaubt(IPAddress.Loopback, []));
        // An IPv4-mapped IPv6 address is expected to match as its IPv4 form, inside the same /24
        // as the own entry.
        Assert.True(AdminZugriffPolicy.IstErlaubt(IPAddress.Parse("::ffff:192.168.5.77"), eigene));
        Assert.False(AdminZugriffPolicy.IstErlaubt(IPAddress.Parse("192.168.6.1"), eigene));
        Assert.False(AdminZugriffPolicy.IstErlaubt(IPAddress.Parse("8.8.8.8"), alles));
        Assert.False(AdminZugriffPolicy.IstErlaubt(null, eigene));
    }

    [Fact]
    public void Destruktiv_nur_an_Segmentgrenzen_und_ohne_lesende_Ausnahmen()
    {
        Assert.True(AdminZugriffPolicy.IstDestruktiv("/rest/system/migration/start", "POST"));
        // The match holds only at segment boundaries, so a longer word that shares the prefix does
        // not count.
        Assert.False(AdminZugriffPolicy.IstDestruktiv("/rest/system/migratex", "POST"));
        Assert.False(AdminZugriffPolicy.IstDestruktiv("/rest/system/migration/status", "GET"));
        Assert.False(AdminZugriffPolicy.IstDestruktiv("/rest/zielserver", "GET"));
        // A POST to a subpath maps back to its parent route as the protected one.
        Assert.Equal("/rest/zielserver", AdminHerkunftPolicy.GeschuetzteRoute("/rest/zielserver/pruefen", "POST"));
    }

    /// <summary>
    /// The own host is the given value with port 3000. The same host on another port is foreign. A
    /// missing origin is foreign only when the fetch site is cross-site. The literal "null" origin
    /// is foreign. The names kasse and localhost are accepted even on a cross-site request.
    /// </summary>
    [Theory]
    [InlineData("", "", false)]
    [InlineData("", "cross-site", true)]
    [InlineData("http://kasse:3000", "", false)]
    [InlineData("http://192.168.5.10:3000", "", false)]
    [InlineData("http://192.168.5.10:8080", "", true)]
    [InlineData("http://localhost:4200", "cross-site", false)]
    [InlineData("null", "", true)]
    [InlineData("https://boese.example", "", true)]
    public void Fremd_ist_was_weder_eigene_Adresse_noch_vertrauter_Name_ist(string origin, string fetchSite, bool fremd)
    {
        Assert.Equal(fremd, AdminHerkunftPolicy.IstFremd(origin, fetchSite, "192.168.5.10:3000", "", "http"));
    }

    [Fact]
    public void Kassenweg_nimmt_eigene_und_freigegebene_Kassen_an_verbotene_nie()
    {
        var eigene = AdminHerkunftPolicy.EigeneKassenHosts("https://kasse.firma.de", null);
        // The first pattern list admits origins and the second refuses them. The own hosts come
        // from the configured cashier URL.
        bool Fremd(string origin) => AdminHerkunftPolicy.IstFremdeKassenwegHerkunft(origin, "cross-site",
            "192.168.5.10:3000", "", "http", ["*.next.zenrono.de"], ["*.test.zenrono.de"], eigene);

        Assert.True(AdminHerkunftPolicy.IstKassenwegMitHerkunftspruefung("/rest/printer/print", "POST"));
        Assert.False(Fremd("https://kasse.firma.de"));
        Assert.False(Fremd("https://mandant.next.zenrono.de"));
        // A host under an admitted pattern passes only over https.
        Assert.True(Fremd("http://mandant.next.zenrono.de"));
        // The refused pattern wins although the domain is otherwise like the admitted one.
        Assert.True(Fremd("https://demo.test.zenrono.de"));
        Assert.True(Fremd("https://boese.example"));
    }
}
