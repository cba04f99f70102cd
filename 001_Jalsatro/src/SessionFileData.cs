/*
 * Records one session file's path, modified time and hash. Equality and the hash code use FilePath
 * alone, so differing Modified or FileHash values are ignored.
 */
namespace Jalsatro
{
    using System;

    public class SessionFileData
    {
        public string FilePath { get; set; }
        public DateTime Modified { get; set; }
        public string FileHash { get; set; }

        protected bool Equals(SessionFileData other)
        {
            // Ordinal and case-sensitive: A.wav and a.wav differ, and two null paths are equal.
            return string.Equals(this.FilePath, other.FilePath);
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            if (ReferenceEquals(this, obj)) return true;
            if (obj.GetType() != this.GetType()) return false;
            return this.Equals((SessionFileData)obj);
        }

        public override int GetHashCode()
        {
            // A null path hashes to 0, which agrees with two null paths being equal.
            return this.FilePath == null ? 0 : this.FilePath.GetHashCode();
        }
    }
}
