/*
 * Per-job options that AsLpParameters and AsLprParameters turn into flags. Neither builder reads
 * Collate.
 */
using System.Collections.Generic;

namespace QuaraNo.Common.Lpr
{
    public class CupsPrinterSettings
    {
        public string? JobName { set; get; }
        public int? Copies { set; get; }
        /// <summary>
        /// With the default of 100, both builders emit -o scaling=100 unless this is set to null.
        /// </summary>
        public int? Scaling { set; get; } = 100;
        public bool? Raw { set; get; }

        public Dictionary<string,string>? Options {set;get;}

        public bool Collate { set;get;}

        
    }
}
