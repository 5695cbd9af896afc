/*
 * Keeps six values of caller-chosen types, unchecked, fixed at construction and read-only
 * afterward.
 */
namespace Reports
{
    /// <summary>
    /// A plotted file.
    /// </summary>
    internal sealed class ExportResult<TSuccess, TPath, TFileSize, TLayoutCount, TLayoutNames, TMediaUsed>
    {
        /// <summary>
        /// Nothing ties layoutCount to layoutNames: each is stored as passed, so any agreement
        /// between the two is the caller's to keep.
        /// </summary>
        public ExportResult(TSuccess success, TPath path, TFileSize fileSize, TLayoutCount layoutCount, TLayoutNames layoutNames, TMediaUsed mediaUsed)
        {
            this.success = success;
            this.path = path;
            this.fileSize = fileSize;
            this.layoutCount = layoutCount;
            this.layoutNames = layoutNames;
            this.mediaUsed = mediaUsed;
        }

        public TSuccess success { get; }

        public TPath path { get; }

        public TFileSize fileSize { get; }

        public TLayoutCount layoutCount { get; }

        public TLayoutNames layoutNames { get; }

        public TMediaUsed mediaUsed { get; }
    }
}
