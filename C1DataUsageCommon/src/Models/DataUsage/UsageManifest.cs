/*
 * Holds one machine's usage record with its activities; Year and Month follow Timestamp, which is
 * read as DateTime ticks.
 */
using System;
using System.Collections.Generic;

namespace C1DataUsageCommon.Models.DataUsage
{
    public class UsageManifest
    {
        private long _time = 0;
        public string ManifestGUID { get; set; }
        public string MachineID { get; set; }
        public string OS { get; set; }
        public string Source { get; set; }
        public string SourceVersion { get; set; }
        public int Year { get; private set; }
        public int Month { get; private set; }
        public int Mode { get; set; } = 1;

        public long Timestamp 
        { 
            get => _time;
            set 
            {
                // Year and Month change only when the ticks differ from the stored value, so
                // setting 0 on a new instance leaves both at 0 rather than 1.
                if (value != _time) 
                {
                    _time = value;
                    var dateTime = new DateTime(value);
                    Year = dateTime.Year;
                    Month = dateTime.Month;
                }
            }
        }
        public List<ActivitySchema> Activities { get; set; }
    }
}
