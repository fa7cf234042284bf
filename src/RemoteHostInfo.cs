/*
 * Per-address record held in the watchlist: failure count, first and last failure times, and flags
 * that keep the block and the email to once each.
 */
using System;

namespace ValmeFen
{
    class RemoteHostInfo
    {
        internal string IPAddress { get; set; }
        internal DateTime FirstEncounter { get; set; }
        internal DateTime LastEncounter { get; set; }
        internal int LogonFailures { get; set; }
        internal bool Blocked { get; set; }
        internal bool SentAlert { get; set; }
    }
}
