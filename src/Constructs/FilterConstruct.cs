/*
 * Holds file-filter settings: an exclude mask, regex and case matching, subfolder and folder
 * choices, and older and newer date limits, each with its own flag; the mask starts empty rather
 * than null.
 */
using System;

namespace AutoMate.Plugins.Cryptography.Constructs
{
    public class FilterConstruct
    {
        public string ExcludeMask { get; set; }
        public bool RegularExpression { get; set; }
        public bool SubFolder { get; set; }
        public bool OnlyFolders { get; set; }
        public bool BothFileandFolder { get; set; }
        public bool IsOlder { get; set; }
        public bool IsNewer { get; set; }
        public DateTime OlderDateTime { get; set; }
        public DateTime NewerDateTime { get; set; }
        public bool MatchCase { get; set; }

        public FilterConstruct()
        {
            ExcludeMask = string.Empty;
        }
    }
}
