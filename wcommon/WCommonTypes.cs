/*
 * Callback signatures for completion, integer progress and string reports;
 * Downloader.DownloadFile2 uses them.
 */
using System;

namespace wcommon
{
    public partial class WCommon
    {

        public delegate void VoidCompleted();
        public delegate void IntegerReport(int progress);
        public delegate void StringRerport(String value);

    }
}
