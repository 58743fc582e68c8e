namespace Updates;

internal static partial class PathResolver {
    /// <summary>
    /// The places the game installs to: under Program Files (x86), then Program Files, then the
    /// usual folders on every fixed drive.
    /// </summary>
    internal static IEnumerable<string> EnumerateGameRoots(CancellationToken cancellationToken) {
        return EnumerateCandidatePaths(
            EnumerateFixedDriveRoots(cancellationToken),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
    }
}
