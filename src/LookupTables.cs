/*
 * Declares a process-wide static string-to-int dictionary that stays null until something assigns
 * it.
 */
using System.Collections.Generic;

internal class LookupTables {
    internal static Dictionary<string, int> Entries;
}
