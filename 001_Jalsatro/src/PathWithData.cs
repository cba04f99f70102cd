/*
 * A leaf file in a PathFolder tree holds a name, a data value and its parent folder. It can rename
 * itself with a "(n)" suffix so it stays unique among its siblings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jalsatro
{
    public class PathWithData<T>
    {
        public string FileName { get; private set; }
        public T Data { get; private set; }
        public PathFolder<T> Parent { get; private set; }

        public PathWithData(string fileName, T data, PathFolder<T> parent)
        {
            FileName = fileName;
            Data = data;
            Parent = parent;
        }

        public override string ToString()
        {
            return FileName;
        }

        public void IncrementFileName()
        {
            var ext = Path.GetExtension(FileName);
            var newName = Path.GetFileNameWithoutExtension(FileName);

            var count = 1;

            // Only a positive counter without leading zeros is bumped: "song(2).wav" becomes
            // "song(3).wav", "song.wav" becomes "song(1).wav", and "song(0).wav" becomes
            // "song(0)(1).wav".
            if (Regex.IsMatch(newName, ".*\\([1-9][0-9]*\\)$"))
            {
                var idx = newName.LastIndexOf('(');
                var lastIdx = newName.LastIndexOf(')');
                var num = idx + 1;
                
                int oldCount;
                if (int.TryParse(newName.Substring(num, (lastIdx - num)), out oldCount))
                {
                    newName = newName.Substring(0, idx);
                    count = oldCount + 1;
                }
            }

            FileName = string.Format("{0}({2}){1}", newName, ext, count);
        }

        public void Reparent(PathFolder<T> newParent)
        {
            if (Parent != null)
                Parent.Files.Remove(this);

            Parent = newParent;

            if (newParent != null)
            {
                // Renames until no sibling matches without regard to case, so "a.wav" joining a
                // folder that holds "A.wav" and "a(1).wav" ends up as "a(2).wav".
                while (newParent.Files.Any(f => f.FileName.Equals(FileName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    IncrementFileName();
                }
                
                newParent.Files.Add(this);
            }
        }

        public string GetFullPath()
        {
            // A file with no parent yields its bare name, with no folder part.
            if (Parent == null)
                return FileName;
            
            return Path.Combine(Parent.GetFullPath(), FileName);
        }
    }
}
