/*
 * Checks hostnames against a fixed allow-list without regard to case, and turns each disallowed
 * canonical host or alias into a readable message. Unreachable relies on IsAllowed for every check
 * and returns its messages with the canonical host first.
 */
using System;
using System.Collections.Generic;

namespace SyleBex.Domain.Bim.Rfa.Recipe
{
    public static class AddinHosts
    {
        public static readonly IReadOnlyList<string> Allowed = new[]
        {
            "ductplan.example",
            "www.ductplan.example",
            "ductplan-prod-1.example",
            "ductplan-prod-2.example",
        };

        public static bool IsAllowed(string host)
        {
            // Null or empty is never allowed, so an empty alias still produces a message in
            // Unreachable.
            if (string.IsNullOrEmpty(host)) return false;
            foreach (var a in Allowed)
                if (string.Equals(a, host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Хости, яких немає в <see cref="Allowed"/>: канонічний хост і псевдоніми,
        /// до яких додаток Revit не ходитиме. Порожній канонічний хост — порожній список.</summary>
        public static IReadOnlyList<string> Unreachable(
            string canonicalHost, IEnumerable<string> aliasHosts)
        {
            var bad = new List<string>();
            // The early return means aliasHosts is not enumerated at all in this case.
            if (string.IsNullOrEmpty(canonicalHost)) return bad;

            if (!IsAllowed(canonicalHost))
                bad.Add($"додаток Revit не ходитиме на канонічний хост «{canonicalHost}»: його немає в AddinHosts.Allowed");
            // Duplicate disallowed aliases each add their own message.
            foreach (var host in aliasHosts)
                if (!IsAllowed(host)) 
                    bad.Add($"додаток Revit не ходитиме на псевдонім «{host}»: його немає в AddinHosts.Allowed");
            return bad;
        }
    }
}
