using System;

namespace RenraTo.Models
{
    /// <summary>
    /// Init-only, so a policy cannot change after creation.
    /// </summary>
    public sealed class PasswordPolicy
    {
        public int MaxAgeDays { get; init; }
        public int HistoryCount { get; init; }
    }

    public static class SecurityPolicy
    {
        // layer must be "Layer1" or "Layer2"
        public static PasswordPolicy Get(string layer)
        {
            // Null becomes "" and surrounding spaces are trimmed. Any value other than Layer2,
            // including null, gets the Layer1 policy.
            layer = (layer ?? "").Trim();

            if (layer.Equals("Layer2", StringComparison.OrdinalIgnoreCase))
            {
                // Layer2: max 60 days, history 24
                return new PasswordPolicy { MaxAgeDays = 60, HistoryCount = 24 };
            }

            // Default Layer1: max 100 days, history 10
            return new PasswordPolicy { MaxAgeDays = 100, HistoryCount = 10 };
        }
    }
}
