/*
 * Holds one call's id, caller name, phone and date; a record counts as valid only once its phone
 * is set.
 */
using System;

namespace CallerId
{
    class CallInfo
    {
        public long Id { get; set; }

        public string Name { get; set; }

        public string Phone { get; set; }

        public DateTime Date { get; set; }

        public void Clear()
        {
            Name = null;
            Phone = null;
        }

        public bool IsValid()
        {
            return Phone != null;
        }
    }
}
