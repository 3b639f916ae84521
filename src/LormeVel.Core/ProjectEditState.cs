namespace LormeVel.Core;

/// <summary>Persisted edits: markups, page rotations and form values.</summary>
public sealed record ProjectEditState(
    PdfMarkup[] Marks,
    Dictionary<int, int> Rotations,
    string[]? FormValues = null);

/// <summary>
/// Each entry is a full edit-state snapshot, not a diff.
/// </summary>
public sealed record ProjectTimeline(ProjectEditState[] Undo, ProjectEditState[] Redo);
