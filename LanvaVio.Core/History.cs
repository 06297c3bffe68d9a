/*
 * Keeps undo and redo stacks of whole sample-array copies; Push runs before each edit, and Undo
 * and Redo move the current array onto the opposite stack under the same label.
 */
namespace LanvaVio.Core;

/// <summary>
/// Undo/redo for destructive audio edits. Whole-buffer snapshots — simple and
/// safe.
/// </summary>
public sealed class History
{
    /// <summary>
    /// Only checked in Push, so lowering it drops the oldest snapshots at the next push.
    /// </summary>
    public int Limit { get; set; } = 30;

    private readonly List<(float[] Data, string Label)> _undo = new();
    private readonly List<(float[] Data, string Label)> _redo = new();

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? UndoLabel => _undo.Count > 0 ? _undo[^1].Label : null;

    /// <summary>Record the state *before* an edit so it can be undone.</summary>
    public void Push(AudioBuffer a, string label)
    {
        _undo.Add(((float[])a.Data.Clone(), label));
        while (_undo.Count > Limit) _undo.RemoveAt(0);
        // Redo states belong to the pre-edit timeline, so a new edit discards them.
        _redo.Clear();
    }

    public bool Undo(AudioBuffer a)
    {
        if (_undo.Count == 0) return false;
        _redo.Add(((float[])a.Data.Clone(), _undo[^1].Label));
        // The stored array is handed over without copying and is then removed from the stack, so
        // only the buffer holds it.
        a.Replace(_undo[^1].Data);
        _undo.RemoveAt(_undo.Count - 1);
        return true;
    }

    public bool Redo(AudioBuffer a)
    {
        if (_redo.Count == 0) return false;
        _undo.Add(((float[])a.Data.Clone(), _redo[^1].Label));
        a.Replace(_redo[^1].Data);
        _redo.RemoveAt(_redo.Count - 1);
        return true;
    }

    public void Clear() { _undo.Clear(); _redo.Clear(); }
}
