/*
 * Host resource snapshot: memory, CPU, uptime, platform and kernel data, and load averages.
 */
namespace PrisaVan.Models
{
    public class SystemStatus
    {
        public long TotalMem { get; set; }
        public long FreeMem { get; set; }
        /// <summary>
        /// Derived on read, e.g. 8000 total and 3000 free give 5000.
        /// </summary>
        public long UsedMem => TotalMem - FreeMem;
        public string? CpuModel { get; set; }
        public int CpuCount { get; set; }
        public double Uptime { get; set; }
        public string Platform { get; set; } = string.Empty;
        public string Arch { get; set; } = string.Empty;
        public string Hostname { get; set; } = string.Empty;
        public string KernelVersion { get; set; } = string.Empty;
        /// <summary>
        /// Three zero entries by default.
        /// </summary>
        public double[] LoadAvg { get; set; } = new double[3];
    }
}
