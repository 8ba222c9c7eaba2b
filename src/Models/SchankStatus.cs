/*
 * Status snapshot of a Schank unit: its config, network addresses, password need, error and
 * general logs, counters and booking lists for each direction to and from the server, open counts
 * and available serial ports. LogEntry stamps its own creation time, and PluBooking tracks send
 * attempts, completion and errors for each booking.
 */
using PrisaVan.Converters;
using System.Text.Json.Serialization;


namespace PrisaVan.Models
{
    public class SchankStatus
    {
        /// <summary>
        /// Not initialized, so it is null until assigned.
        /// </summary>
        public SchankConfig Config { get; set; }
        public List<IpItem> IPs { get; set; } = new();
        public bool NeedPassword { get; set; }
        public List<LogEntry> ErrorLog { get; set; } = new();
        public List<LogEntry> Log { get; set; } = new();
        public int FromServer { get; set; }
        public List<PluBooking> FromServerBookings { get; set; } = new();
        public int FromServerError { get; set; }
        public int ToServer { get; set; }
        public List<PluBooking> ToServerBookings { get; set; } = new();
        public int ToServerError { get; set; }
        public int OpenFromServer { get; set; }
        public int OpenFromSchank { get; set; }
        public List<ComPortItem> ComPorts { get; set; } = new();
    }

    public class IpItem
    {
        public string Interface { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
    }

    public class ComPortItem
    {
        public string Name { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        /// <summary>
        /// Built on each read, e.g. Name "ttyUSB0" and Manufacturer "unknown" give "ttyUSB0
        /// (unknown)".
        /// </summary>
        public string DisplayName => $"{Name} ({Manufacturer})";
    }

    public class LogEntry
    {
        public DateTime Date { get; set; }
        public string Message { get; set; }

        /// <summary>
        /// The only constructor, so every entry needs a message; Date is set to local time at
        /// creation.
        /// </summary>
        public LogEntry(string message)
        {
            Message = message;
            Date = DateTime.Now;
        }
    }

    public class PluBooking
    {
        public int PLU { get; set; }
        /// <summary>
        /// A booking counts one item unless set otherwise.
        /// </summary>
        public int Count { get; set; } = 1;
        public int Kellner { get; set; }
        public int Tisch { get; set; }
        public DateTime? Date { get; set; }
        public int SendCount { get; set; }
        public int MaxCount { get; set; }
        public bool IsDone { get; set; }
        public int ErrorCount { get; set; }
    }
}
