namespace Cultured;

/// <summary>
/// One manifest.json entry as <see cref="Manifest.Load(string)"/> reads it. Comments and the
/// Translations entries are edited in place by the Dashboard tab.
/// </summary>
sealed record ManifestRow(string Id, string Text, string File, string Line, bool CommentLocked, Dictionary<string, string> Translations) {
    public string Comments { get; set; } = "";
}
