/*
 * Chooses which hosted services run for a start role and platform and registers them with
 * dependency injection. The full server list is filtered by three type sets into Windows and Linux
 * variants, and the client list into a Windows variant. Fuer picks one of the four lists.
 * Registriere adds each type as a singleton and as an IHostedService. SofortAufloesen lists
 * further services that are resolved as soon as the container is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrisaVan.Interfaces;
using PrisaVan.Models;
using PrisaVan.Services.AutoUpdate;
using PrisaVan.Services.HardwareAgent;
using PrisaVan.Services.Netzwerk;
using PrisaVan.Services.Replikation;
using PrisaVan.Services.Schank;
using PrisaVan.Services.Update;
using PrisaVan.Services.WindowsDrucker;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace PrisaVan.Services
{
    /// <summary>
    /// Die Hintergrunddienste je Startrolle an EINER Stelle, damit Server-
    /// und Client-Programmvorgabe dieselbe Zusammenstellung nutzen.
    /// </summary>
    public static class Hintergrunddienste
    {
        /// <summary>
        /// These are 21 types; the Where filters below keep this order in every derived list.
        /// </summary>
        private static readonly System.Type[] ServerDienste =
        {
            typeof(PlymouthService),
            typeof(LanNetzwerkService),
            typeof(CouchAdminRotationHostedService),
            typeof(TestMigrationBootCleanup),
            typeof(UmbauDikaswebNachholen),
            typeof(LocalPkiService),
            typeof(PeerSyncReconciler),
            typeof(ReplikationsWaechter),
            typeof(CustomerVpnMonitorService),
            typeof(SysInfoBroadcastService),
            typeof(ErrorReportSenderService),
            typeof(WindowsUpdateAgentService),
            typeof(AutoUpdateService),
            typeof(HardwareAgentHostedService),
            typeof(AutoInstallService),
            typeof(TseMountService),
            typeof(UsbIpService),
            typeof(ServerDiensteStartService),
            typeof(SelbstheilungsMelder),
            typeof(AgentWindowsDrucker),
            typeof(HostEintraegeDienst),
        };

        /// <summary>Dienste, die eine lokale CouchDB brauchen — auf einem
        /// Windows-Server entfallen sie.</summary>
        private static readonly System.Collections.Generic.HashSet<System.Type> NurMitLokalerCouchDb =
            new()
            {
                typeof(CouchAdminRotationHostedService),
                typeof(TestMigrationBootCleanup),
                typeof(PeerSyncReconciler),
                typeof(ReplikationsWaechter),
                typeof(AutoUpdateService),
                typeof(UmbauDikaswebNachholen),
            };

        /// <summary>
        /// Together with NurMitLokalerCouchDb, these types are removed from the Windows server
        /// list.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<System.Type> NurAufDerLinuxBox =
            new()
            {
                typeof(LanNetzwerkService),
                typeof(ServerDiensteStartService),
                typeof(SelbstheilungsMelder),
                typeof(HostEintraegeDienst),
            };

        /// <summary>Dienste, die nur auf einem Windows-Server laufen.</summary>
        private static readonly System.Collections.Generic.HashSet<System.Type> NurAufWindows = new()
        {
            typeof(Services.WindowsDrucker.AgentWindowsDrucker),
        };

        /// <summary>
        /// Static fields initialize in text order, so these filters must stay below the three sets;
        /// placed above them, the sets would still be null when Where runs. Removing the 6 CouchDB
        /// and 4 Linux-only types leaves 11 of 21.
        /// </summary>
        private static readonly System.Type[] WindowsServerDienste =
            ServerDienste.Where(t => !NurMitLokalerCouchDb.Contains(t)
                                     && !NurAufDerLinuxBox.Contains(t)).ToArray();

        /// <summary>
        /// Only AgentWindowsDrucker is removed here, which leaves 20 types.
        /// </summary>
        private static readonly System.Type[] LinuxServerDienste =
            ServerDienste.Where(t => !NurAufWindows.Contains(t)).ToArray();

        private static readonly System.Type[] ClientDienste =
        {
            typeof(ErrorReportSenderService),
            typeof(WindowsUpdateAgentService),
            typeof(AutoUpdateService),
            typeof(HardwareAgentHostedService),
            typeof(ClientRuhendeDiensteService),
            typeof(HostEintraegeDienst),
        };
        /// <summary>
        /// Of the six client services, four remain on Windows.
        /// </summary>
        private static readonly System.Type[] WindowsClientDienste =
            ClientDienste.Where(t => t != typeof(AutoUpdateService)
                                     && t != typeof(HostEintraegeDienst)).ToArray();

        /// <summary>Die Dienste einer Rolle (testbar).</summary>
        public static IReadOnlyList<System.Type> Fuer(AppRolle rolle) =>
            Fuer(rolle, OperatingSystem.IsWindows());

        /// <summary>
        /// Any role other than Client gets one of the server lists.
        /// </summary>
        public static IReadOnlyList<System.Type> Fuer(AppRolle rolle, bool istWindows) =>
            rolle == AppRolle.Client
                ? (istWindows ? WindowsClientDienste : ClientDienste)
                : (istWindows ? WindowsServerDienste : LinuxServerDienste);

        /// <summary>Meldet die Dienste als singleton-Host-Dienste am
        /// DI-Behälter — von beiden Programmvorgaben genutzt, damit das
        /// "Was läuft" nur an EINER Stelle steht.</summary>
        public static void Registriere(IServiceCollection services, AppRolle rolle)
            => Registriere(services, rolle, OperatingSystem.IsWindows());

        public static void Registriere(IServiceCollection services, AppRolle rolle,
                                       bool istWindows)
        {
            foreach (var typ in Fuer(rolle, istWindows))
            {
                // TryAddSingleton adds the concrete type only if it has no registration yet. The
                // factory below resolves the type from the container, so the host runs the
                // instance that the container hands out for that type rather than building a
                // second one.
                services.TryAddSingleton(typ);
                services.AddSingleton<IHostedService>(sp =>
                    (IHostedService)sp.GetRequiredService(typ));
            }
        }

        /// <summary>Singleton-Dienste ohne eigenen Host-Schritt, die beim
        /// Aufbau des Dienst-Containers sofort aufgelöst werden müssen.</summary>
        public static IReadOnlyList<System.Type> SofortAufloesen(AppRolle rolle) =>
            SofortAufloesen(rolle, OperatingSystem.IsLinux());

        /// <summary>
        /// This default overload decides by IsLinux, while Fuer decides by IsWindows. Example: a
        /// Server on Linux yields five types, a Client on Windows two.
        /// </summary>
        public static IReadOnlyList<System.Type> SofortAufloesen(AppRolle rolle, bool istLinux)
        {
            // Requesting IEnumerable<INfcReader> resolves every registered INfcReader in one step.
            var liste = new List<System.Type>
            {
                // Alle NFC-Leser zusammen.
                typeof(IEnumerable<INfcReader>),
                typeof(SchankService),
            };
            if (istLinux)
            {
                liste.Add(typeof(PrinterService));
            }

            // Nur außerhalb der Client-Rolle.
            if (rolle != AppRolle.Client)
            {
                // Both interface types are added for every role except Client.
                liste.AddRange(new[]
                {
                    typeof(IUfwService),
                    typeof(IAvahiService),
                });
            }

            return liste;
        }

        /// <summary>Der Startabgleich gilt nur für die Server-Rolle.</summary>
        public static bool ServerStartabgleich(AppRolle rolle) =>
            rolle == AppRolle.Server;
    }
}
