/*
 * Holds one display adapter's descriptive fields, memory size and current video mode, plus an
 * open-ended Metadata dictionary for extra values.
 */
using System.Collections.Generic;

namespace Scribe.Common.Models
{
    public class GraphicsAdapter
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? DriverVersion { get; set; }
        public string? DriverDate { get; set; }
        public long? MemorySize { get; set; }
        /// <summary>
        /// Converts bytes to whole mebibytes by two truncating divisions, e.g. 1610612736 becomes
        /// 1536; a null, zero or negative MemorySize gives 0 rather than null.
        /// </summary>
        public int? MemorySizeMB => MemorySize > 0 ? (int)(MemorySize / 1024 / 1024) : 0;
        public string? VideoProcessor { get; set; }
        public int? HorizontalResolution { get; set; }
        public int? VerticalResolution { get; set; }
        public int? RefreshRate { get; set; }
        public string? Status { get; set; }
        public string? DeviceID { get; set; }
        public string? PNPDeviceID { get; set; }
        
        public Dictionary<string, object> Metadata { get; set; } = new Dictionary<string, object>();
    }
}
