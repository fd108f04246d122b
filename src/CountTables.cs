/*
 * Holds two shared static string-keyed integer tables, both null until assigned.
 */
using System.Collections.Generic;

internal class CountTables
{
    internal static Dictionary<string, int> PrimaryCounts;

    internal static Dictionary<string, int> SecondaryCounts;
}
