/*
 * Describes the system license document and its nested data: the stored document with a fixed
 * default id, flags, signed data, online and database names, links, agencies, credentials and
 * certificate material, plus the signed payload with company data and licensed positions with
 * start and end dates. Runtime-only fields for server URL, status and message are kept out of
 * JSON.
 */
using System.Text.Json.Serialization;
using PrisaVan.Converters;

namespace PrisaVan.Models
{
    public class SystemLicense
    {
        public const string DefaultSystemLicId = "systemlic";

        /// <summary>
        /// Serialized as "_id" and "_rev"; the id defaults to "systemlic", so a new instance refers
        /// to that id unless changed.
        /// </summary>
        [JsonPropertyName("_id")]
        public string Id { get; set; } = DefaultSystemLicId;

        [JsonPropertyName("_rev")]
        public string? Rev { get; set; }

        public bool IsLocked { get; set; }
        public bool IsZenronoNext { get; set; }
        public bool SingleDb { get; set; }
        public bool IsAgency { get; set; }

        public SystemLicSign Data { get; set; } = new();
        public string OnlineName { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public string SyncLink { get; set; } = string.Empty;
        public string UpdateLink { get; set; } = string.Empty;
        public string SignData { get; set; } = string.Empty;
        public List<SystemLicAgency> Agencys { get; set; } = new();
        public string DefaultUserPassword { get; set; } = string.Empty;
        public string CouchLocalKey { get; set; } = string.Empty;
        public int TSESerialId { get; set; }
        public bool DBSyncPw { get; set; }
        public string CertKey { get; set; } = string.Empty;
        public string CertCert { get; set; } = string.Empty;
        public string CertPFX { get; set; } = string.Empty;
        public string DBUrl { get; set; } = string.Empty;

        /// <summary>
        /// JsonIgnore keeps these out of serialization; IsOk starts true, so a fresh instance reads
        /// as fine until set false.
        /// </summary>
        [JsonIgnore] public string ServerUrl { get; set; } = string.Empty;
        [JsonIgnore] public bool IsOk { get; set; } = true;
        [JsonIgnore] public string Message { get; set; } = string.Empty;
    }

    public class SystemLicAgency
    {
        public int Id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string OnlineName { get; set; } = string.Empty;
        public string Database { get; set; } = string.Empty;
    }

    public class SystemLicSign
    {
        /// <summary>
        /// Get-only and fixed to "SystemLicense"; System.Text.Json writes it but cannot set it on
        /// read.
        /// </summary>
        public string DocumentType => "SystemLicense";
        public int AgencyId { get; set; }
        public string Company { get; set; } = string.Empty;
        public string Company2 { get; set; } = string.Empty;
        public string Street { get; set; } = string.Empty;
        public string Zip { get; set; } = string.Empty;
        public string City { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string TaxId { get; set; } = string.Empty;
        public string EMail { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string CustId { get; set; } = string.Empty;
        public string KassenId { get; set; } = string.Empty;
        /// <summary>
        /// Licensed positions, each with count, name, id, config text and a validity range.
        /// </summary>
        public List<SystemLicPos> Config { get; set; } = new();
        public string Version { get; set; } = string.Empty;
        public string ExtraName { get; set; } = string.Empty;
    }

    public class SystemLicPos
    {
        public int Count { get; set; }
        public string Name { get; set; } = string.Empty;
        public string LicId { get; set; } = string.Empty;
        public string Config { get; set; } = string.Empty;

        /// <summary>
        /// Both dates are read and written with ArrayDateTimeConverter instead of the default date
        /// format.
        /// </summary>
        [JsonConverter(typeof(ArrayDateTimeConverter))]
        public DateTime StartDate { get; set; }

        [JsonConverter(typeof(ArrayDateTimeConverter))]
        public DateTime EndDate { get; set; }
    }
}
