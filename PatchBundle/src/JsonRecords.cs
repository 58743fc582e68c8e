namespace PatchBundle;

/// <summary>The game folder's manifest: archive name to its SHA-256 and size.</summary>
internal sealed record MetadataHolder<T>(T Files);

internal sealed record FileSizePair<T1, T2>(T1 SHA256, T2 Size);

/// <summary>The self-test's result file.</summary>
internal sealed record CheckState<T1, T2, T3>(T1 Success, T2 Passed, T3 Failed);
