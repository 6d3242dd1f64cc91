namespace QuaveNex;

internal sealed partial class ReviewView {
  /// <summary>The buttons follow the session: nothing before it loads or while an undo runs; no undo once it is undone (the note offers Undo this undo) or while its folder keeps no copies.</summary>
  void UpdateCommands() {
    bool ready = _session is not null && !_busy;
    _undoButton.Enabled = ready && _session!.UndoneUtc is null && _undoOffFolder is null;
    _noteButton.Enabled = ready;
    _noteButton.Text = _session?.Note is null ? "Add Note..." : "Edit Note...";
    _copyButton.Enabled = ready;
    _activityButton.Enabled = ready;
  }
}
