using System;

namespace ValsaVan.Net
{
    public static partial class VoteLogic
    {
        // The key names are compared by: trimmed, case folded, "" for null or blank input.
        static string Norm(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            return s.Trim().ToLowerInvariant();
        }
    }
}
