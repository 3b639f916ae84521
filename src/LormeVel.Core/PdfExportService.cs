/*
 * Exports source pages either into one new PDF, through PdfMergeService, or as one numbered file
 * per page. The per-page path validates the source and every target name first, then writes and
 * re-reads each page in a hidden temporary folder beside the targets, and only then moves the
 * files into place.
 */
using System;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
namespace LormeVel.Core;
/// <summary>Write selected source pages to a new PDF without touching the open document on disk.</summary>
public sealed class PdfExportService {
    public string Export(string source, string destination, IReadOnlyList<int> pages) {
        // The single source is passed as a one-element list together with the wanted pages.
        return PdfMergeService.Write([source], destination, pages, null).OutputPath;
    }

    /// <summary>Write every page to sequentially numbered files. The entire set is checked before the first write.</summary>
    public string[] ExportAll(string source, string destination, int expectedCount) {
        // A page count that differs from what the caller last saw means the file changed since it
        // was opened, so nothing is written.
        using var input=PdfReader.Open(source,PdfDocumentOpenMode.Import); if(input.PageCount!=expectedCount||expectedCount<1) throw new System.IO.IOException("Die Seitenzahl der Quelle hat sich geändert. PDF erneut öffnen."); PdfFormGuard.Check(input);
        string destinationFull=System.IO.Path.GetFullPath(destination), folder=System.IO.Path.GetDirectoryName(destinationFull)!, stem=System.IO.Path.GetFileNameWithoutExtension(destinationFull);
        // Numbers are zero-padded to at least two digits, or to the digit count of the total. For
        // 9 pages that gives stem01..stem09; for 150 pages it gives stem001..stem150.
        int digits=Math.Max(2,expectedCount.ToString(CultureInfo.InvariantCulture).Length);
        string[] paths=[.. Enumerable.Range(1,expectedCount).Select(n=>System.IO.Path.Combine(folder,stem+n.ToString("D"+digits.ToString(CultureInfo.InvariantCulture),CultureInfo.InvariantCulture)+".pdf"))];
        // Any existing file or folder at a target name aborts the export before anything is
        // created.
        foreach(string output in paths) if(System.IO.File.Exists(output)||System.IO.Directory.Exists(output)) throw new System.IO.IOException("Datei existiert bereits: "+output);
        // When a failure happens after some moves, the outer catch wraps it with the count already
        // saved. Before the first move, the original exception propagates unchanged.
        var temporary=new List<string>(); var committed=new List<string>();
        try{
            // The random folder name keeps concurrent exports apart, and the folder is always
            // removed in the finally block, with deletion errors ignored.
            string temporaryFolder=System.IO.Path.Combine(folder,".lormevel-"+Guid.NewGuid().ToString("N")); System.IO.Directory.CreateDirectory(temporaryFolder);
            try{
                for(int i=0;i<paths.Length;i++){
                    string output=System.IO.Path.Combine(temporaryFolder,i+".pdf");
                    // CreateNew and Flush(true) make sure each temporary file is new and has
                    // reached the disk before it is verified.
                    using(var doc=new PdfDocument()){ doc.Info.Creator="lormeVel 0.11.4"; doc.AddPage(input.Pages[i]); using var stream=new System.IO.FileStream(output,System.IO.FileMode.CreateNew,System.IO.FileAccess.ReadWrite,System.IO.FileShare.None); doc.Save(stream,false); stream.Flush(true); }
                    // Re-opening each file and expecting exactly one page catches a write that
                    // produced an unreadable or wrong file.
                    using(var verify=PdfReader.Open(output,PdfDocumentOpenMode.Import)) if(verify.PageCount!=1) throw new System.IO.InvalidDataException("Einzelseitenexport konnte nicht verifiziert werden.");
                    temporary.Add(output);
                }
                // Moves start only after every page has been written and verified; File.Move
                // without overwrite fails if a target appeared in the meantime.
                for(int i=0;i<paths.Length;i++){ System.IO.File.Move(temporary[i],paths[i]); committed.Add(paths[i]); }
            }finally{ try{System.IO.Directory.Delete(temporaryFolder,true);}catch{} }
            return paths;
        }catch(Exception ex)when(committed.Count>0){ throw new System.IO.IOException($"{committed.Count} von {paths.Length} Dateien gespeichert. Weitere Ausgabe abgebrochen: {ex.Message}",ex);}
    }
}
