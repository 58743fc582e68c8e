/*
 * Holds the values of a prepared skin update, fixed at construction: a revision, two hashes, an
 * owner id and an active revision. Only the revision is readable outside the assembly.
 */
namespace LumenSkin {
    using System;

    public sealed class PreparedSkinUpdate {
        private readonly string revision; private readonly string snapshotHash; private readonly string previousPointerHash;
        private readonly Guid owner; private readonly string verifiedActiveRevision;

        public string Revision => this.revision;
        internal string SnapshotHash => this.snapshotHash;
        internal string PreviousPointerHash => this.previousPointerHash;
        internal Guid Owner => this.owner;
        internal string VerifiedActiveRevision => this.verifiedActiveRevision;

        /// <summary>
        /// The constructor is internal, so only code in this assembly can create an instance. It
        /// stores its arguments without checking them.
        /// </summary>
        internal PreparedSkinUpdate(string revision, string hash, string previous, Guid owner, string activeRevision) { this.revision = revision; this.snapshotHash = hash; this.previousPointerHash = previous; this.owner = owner; this.verifiedActiveRevision = activeRevision; }
    }
}
