/*
 * Response object carrying a list of CallInfo call records.
 */
using System.Collections.Generic;

namespace CallerId
{
    class GetCallersResponse
    {
        public List<CallInfo> CallerInfos { get; set; }
    }
}
