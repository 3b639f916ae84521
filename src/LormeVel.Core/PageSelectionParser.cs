/*
 * Turns a comma-separated list of pages and hyphenated ranges into a flat array, and throws
 * ArgumentException for malformed, out-of-range, descending or repeated entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace LormeVel.Core;
/// <summary>Parses a user page selection such as "1,3-5" into one-based page numbers in the given order.</summary>
public static class PageSelectionParser {
    public static int[] Parse(string text,int pageCount) {
        if(pageCount<1||string.IsNullOrWhiteSpace(text))throw new ArgumentException("Keine Seiten ausgewählt.");
        List<int> result=new(); var seen=new HashSet<int>();
        foreach(var raw in text.Split(',')){
            var part=raw.Split('-'); int start,end;
            // NumberStyles.None forbids signs and inner spaces, and empty pieces as in "1,,2" or
            // "-3" fail to parse. A lone number supplies both ends, so "5" gives start=end=5.
            if(part.Length>2||!int.TryParse(part[0].Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out start)||
                (!int.TryParse((part.Length==2?part[1]:part[0]).Trim(),NumberStyles.None,CultureInfo.InvariantCulture,out end))) throw new ArgumentException("Ungültiger Seitenbereich: "+raw);
            if(start<1||end<start||end>pageCount) throw new ArgumentException($"Seitenbereich {raw} liegt außerhalb 1–{pageCount} oder ist absteigend.");
            // A long counter keeps p++ from overflowing when end is int.MaxValue. "1,3-5" yields
            // 1,3,4,5, while "2-4,3" throws at page 3.
            for(long p=start;p<=end;p++){ if(!seen.Add((int)p)) throw new ArgumentException($"Seite {p} wurde mehrfach angegeben."); result.Add((int)p); }
        }
        return result.ToArray();
    }
}
