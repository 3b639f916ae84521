/*
 * Two immutable value records: an output path with its page count, and a completed-of-total file
 * count with one file name.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Annotations;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf.Security;
using System.Text.Json;

namespace LormeVel.Core;

public sealed record MergeResult(string OutputPath, int PageCount);

public sealed record MergeProgress(int CompletedFiles, int TotalFiles,
    string FileName);
