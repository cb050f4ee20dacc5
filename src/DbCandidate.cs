/*
 * Holds data for listing database files found in an instance folder. DbCandidate describes one
 * .mdf with its log file, version, collation and state, and SqlServerInfo holds what the instance
 * reports about itself. The code here only stores these values and maps the state to a Bulgarian
 * label; it decides nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Podgotvitelyat
{
    /// <summary>Един .mdf от папката на инстанцията и какво може да се направи с него.</summary>
    internal sealed class DbCandidate
    {
        public string Mdf;
        /// <summary>
        /// Null when there is no log file; LdfName then returns "".
        /// </summary>
        public string Ldf;
        public string Name;
        public int Version;
        public string Collation;
        public DbState State;
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Message = "";
        public bool Selected;

        public string MdfName { get { return Path.GetFileName(Mdf); } }
        /// <summary>"" without a log file.</summary>
        public string LdfName { get { return Ldf == null ? "" : Path.GetFileName(Ldf); } }

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case DbState.Ready: return "готова";
                    case DbState.Attached: return "закачена";
                    case DbState.NameTaken: return "заето име";
                    case DbState.TooNew: return "по-нова";
                    case DbState.Incomplete: return "непълна";
                    // Any DbState value not listed above falls through to the generic problem
                    // label.
                    default: return "проблем";
                }
            }
        }
    }

    /// <summary>What the instance says of itself; names and files compare case-insensitively.</summary>
    internal sealed class SqlServerInfo
    {
        public string Instance;
        public string DataPath;
        public int Version;
        public string Collation;
        public string Product;
        public readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> SystemDbs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> AttachedFiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
