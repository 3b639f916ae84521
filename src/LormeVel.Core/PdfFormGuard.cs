/*
 * Decides whether a PDF counts as an interactive form and, if so, how many pages a static export
 * may cover. StaticPageCount runs Check first, and Check signals a form by throwing
 * PdfInteractiveFormException.
 */
using PdfSharp.Pdf;

namespace LormeVel.Core;

public static class PdfFormGuard
{
    public static int StaticPageCount(string path)
    {
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        try
        {
            Check(doc);
            // This is reached only when Check finds no form markers, so the result is 0 rather
            // than the page count.
            return 0;
        }
        catch (PdfInteractiveFormException)
        {
            // continue with raw-document checks below
        }
        PdfDictionary.DictionaryElements e = doc.Internals.Catalog.Elements;

        // Encryption or a catalog /Perms entry ends the export here, before any page count is
        // returned.
        if (doc.SecuritySettings.IsEncrypted || e.ContainsKey("/Perms"))
        {
            throw new NotSupportedException(
                "Geschützte oder zertifizierte PDFs werden nicht statisch exportiert.");
        }
        var acro = e.GetDictionary("/AcroForm");
        if (acro?.Elements.ContainsKey("/XFA") ?? false)
        {
            throw new NotSupportedException(
                "XFA-Formulare werden nicht zuverlässig gerendert.");
        }
        return doc.PageCount;
    }

    public static void Check(PdfDocument document)
    {
        PdfDictionary.DictionaryElements catalog = document.Internals.Catalog.Elements;
        if (catalog.ContainsKey("/AcroForm"))
        {
            PdfDictionary? acro = catalog.GetDictionary("/AcroForm");
            // When GetArray yields null for a missing /Fields entry, the comparison null != 0 is
            // true, so a field-less /AcroForm still throws.
            if (acro is null || acro.Elements.ContainsKey("/XFA") ||
                acro.Elements.ContainsKey("/SigFlags") ||
                acro.Elements.GetArray("/Fields")?.Elements.Count != 0)
                throw new PdfInteractiveFormException();
        }
        if (catalog.ContainsKey("/Perms"))
            throw new PdfInteractiveFormException();
        foreach (PdfPage page in document.Pages)
        {
            PdfArray? annots = page.Elements.GetArray("/Annots");
            if (annots is null) continue;
            // A single widget annotation on any page is enough to mark the document as a form.
            for (int i = 0; i < annots.Elements.Count; i++)
                if (annots.Elements.GetDictionary(i)?.Elements.GetName("/Subtype") == "/Widget")
                    throw new PdfInteractiveFormException();
        }
    }
}
