using System.IO;

namespace LormeVel;

/// <summary>
/// The reader's pointer modes. The first nine match the rail buttons in order, because
/// UpdateEditingControls casts each button index to a mode.
/// </summary>
internal enum ReaderMode { Select, Pan, Text, Cover, Highlight, Arrow, Frame, Object, Symbol, Check, Line, FormText, FormMultiline, FormCheck, FormRadio, FormCombo, FormList }

/// <summary>The side panel tool; the values are the ones stored in _tool.</summary>
internal enum Tool { Select = 0, Merge = 1, Split = 2 }

/// <summary>One PDF in the merge list. Public, because the list binds to its names.</summary>
public sealed class PdfFileItem(string path)
{
    public string FullPath { get; } = Path.GetFullPath(path);
    public string FileName => Path.GetFileName(FullPath);
    /// <summary>The file name without .pdf, used as the output name.</summary>
    public string BaseName => Path.GetFileNameWithoutExtension(FullPath);
    public string DirectoryPath => Path.GetDirectoryName(FullPath) ?? "";
}
