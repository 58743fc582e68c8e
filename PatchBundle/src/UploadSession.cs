/*
 * Pairs an upload session's identifier with its list of session files.
 */
#nullable enable
using System.Collections.Generic;

namespace PatchBundle;
/// <summary>
/// Files is a mutable List, so entries can change after construction.
/// </summary>
internal sealed record UploadSession(string SessionId, List<SessionFile> Files);
