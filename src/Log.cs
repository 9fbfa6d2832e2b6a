using System;

namespace RalviVan.Wrapper
{
    /// <summary>
    /// One entry of the log file. CreationDate is set by LogManager when the entry is queued.
    /// </summary>
    public class Log
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
        public DateTime CreationDate { get; set; }
    }
}
