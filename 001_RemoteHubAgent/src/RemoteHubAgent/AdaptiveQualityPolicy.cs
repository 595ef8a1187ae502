using System;
using System.Diagnostics.CodeAnalysis;

namespace RemoteHubAgent
{
    sealed class AdaptiveQualityPolicy
    {
        // The operator's selection sets the ceiling. Automatic quality steps
        // down under pressure and may recover only toward that ceiling.
        int slow, healthy;
        string preferred = "balanced", active = "balanced";
        internal string Active { get { return active; } }
        internal void Select(string profile)
        {
            if (profile != "fast" && profile != "balanced" && profile != "sharp") throw new ArgumentException("profile");
            preferred = active = profile;
            slow = healthy = 0;
        }
        /// <summary>
        /// Feeds one round-trip time; returns the new profile when it changes, otherwise null.
        /// </summary>
        internal string Report(long milliseconds)
        {
            // Three slow samples in a row (over 300 ms) drop to "fast".
            if (milliseconds > 300)
            {
                slow++;
                healthy = 0;
                if (slow >= 3 && active != "fast") { active = "fast"; slow = 0; return active; }
                return null;
            }
            // Forty fast samples in a row (under 140 ms) return to the operator's choice; 140..300
            // ms resets both counters.
            if (milliseconds < 140)
            {
                healthy++;
                slow = 0;
                if (healthy >= 40 && active != preferred) { active = preferred; healthy = 0; return active; }
                return null;
            }
            slow = healthy = 0;
            return null;
        }
    }
}
