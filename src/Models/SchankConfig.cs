/*
 * Settings for one Schank unit: server and web address, serial link parameters, timing values,
 * protocol, password, TCP port, mode, printer port and the length settings for PLU, waiter, count
 * and table fields.
 */
using System.Text.Json.Serialization;
using PrisaVan.Converters;

namespace PrisaVan.Models
{
    public class SchankConfig
    {
        public string Name { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
        public string ZenronoUrl { get; set; } = string.Empty;
        public string ComDevice { get; set; } = string.Empty;
        /// <summary>
        /// Serial defaults are 9600 baud, 8 data bits, 1 stop bit and parity "none", which is held
        /// as a string.
        /// </summary>
        public int ComBaud { get; set; } = 9600;
        public int SendTimeOut { get; set; } = 1000;
        public int Stopbits { get; set; } = 1;
        public int Databits { get; set; } = 8;
        public string Parity { get; set; } = "none";
        public bool CRCCheck { get; set; }
        public int CheckTime { get; set; } = 1000;
        public bool Verbose { get; set; }
        public string Protokoll { get; set; } = string.Empty;
        public string SystemPasswort { get; set; } = string.Empty;
        public int TcpPort { get; set; }
        public int Mode { get; set; }
        public string PrinterPort { get; set; } = string.Empty;
        /// <summary>
        /// Length defaults are PLU 3, Kellner 3, count 4 and table 3; UseCount is on by default.
        /// </summary>
        public int PLULength { get; set; } = 3;
        public int KellnerLength { get; set; } = 3;
        public int CountLength { get; set; } = 4;
        public bool UseCount { get; set; } = true;
        public int TableLength { get; set; } = 3;
        public bool CheckUmsatz { get; set; }
    }
}
