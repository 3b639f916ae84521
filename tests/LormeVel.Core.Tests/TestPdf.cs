using PdfSharp.Pdf;

namespace LormeVel.Core.Tests;

/// <summary>PDFs made in the tests, in a temporary folder removed on dispose.</summary>
public sealed class TestFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("lormevel-test-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>One page per width, each 400 pt high, so the widths tell the pages apart.</summary>
    public string Pdf(string name, params double[] widths)
    {
        using var document = new PdfDocument();
        foreach (var width in widths)
        {
            var page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(width);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(400);
        }
        document.Save(File(name));
        return File(name);
    }

    /// <summary>Two 600×400 pages with the given fields, written by the core's form designer.</summary>
    public string Form(string name, params PdfMarkup[] fields)
    {
        using var document = new PdfDocument();
        for (var i = 0; i < 2; i++)
        {
            var page = document.AddPage();
            page.Width = PdfSharp.Drawing.XUnit.FromPoint(600);
            page.Height = PdfSharp.Drawing.XUnit.FromPoint(400);
        }
        PdfFormDesigner.AddFields(document, fields);
        document.Save(File(name));
        return File(name);
    }

    public static double[] Widths(string path)
    {
        using var document = PdfSharp.Pdf.IO.PdfReader.Open(path, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        return [.. document.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point))];
    }

    public void Dispose() => Directory.Delete(Path, true);
}
