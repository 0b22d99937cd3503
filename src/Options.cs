/*
 * Settings parsed from the command line, defaulting to interactive mode at level zero.
 */
using System;

namespace AdBlockHostUpdater
{
    class Options
    {
        public Options()
        {
            Interactive = true;
            Level = 0;
        }

        public string OutputFile { get; set; }

        public bool Revert { get; set; }

        public bool Interactive { get; set; }

        public int Level { get; set; }

        /// <summary>
        /// The match is exact and case-insensitive, so Main turns OutputFile into a full path
        /// before this is read.
        /// </summary>
        public bool IsSystemHostsFile { get { return OutputFile.Equals(Program.HostFileName, StringComparison.InvariantCultureIgnoreCase); } }
    }
}
