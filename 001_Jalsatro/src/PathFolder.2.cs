/*
 * Builds an in-memory folder tree from lists of path segments, where each leaf file carries a
 * value of type T. AddFile walks down the tree one segment at a time and creates folders as
 * needed. Reparent moves a folder under another, merging it into a same-named folder if one
 * exists. Folder and file names match without regard to case. GetFullPath and AllContainedFiles
 * read the tree back as paths or as a flat sequence.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jalsatro
{
    public class PathFolder<T>
    {
        public string FolderName { get; private set; }
        public List<PathWithData<T>> Files { get; private set; }
        public List<PathFolder<T>> Folders { get; private set; }
        public PathFolder<T> Parent { get; private set; }

        public PathFolder(string folderName, PathFolder<T> parent)
        {
            FolderName = folderName;
            Parent = parent;
            Files = new List<PathWithData<T>>();
            Folders = new List<PathFolder<T>>();
        }

        /// <summary>
        /// Consumes the segment list in place: each level removes the first entry before recursing,
        /// so the caller's list ends holding only the file name. For ["a", "b", "x.wav"], folder
        /// "a" is found or created here, then "b" inside it, and "x.wav" is added there; an empty
        /// list adds nothing.
        /// </summary>
        public void AddFile(Tuple<T, List<string>> file)
        {
            if (!file.Item2.Any()) return;

            if (file.Item2.Count == 1)
            {
                Files.Add(new PathWithData<T>(file.Item2.Single(), file.Item1, this));
            }
            else
            {
                var nextFolder = file.Item2.First();

                var findFolder = Folders.FirstOrDefault(f => f.FolderName.Equals(nextFolder, StringComparison.InvariantCultureIgnoreCase));

                if (findFolder != null)
                {
                    file.Item2.RemoveAt(0);
                    findFolder.AddFile(file);
                }
                else
                {
                    var newfolder = new PathFolder<T>(nextFolder, this);
                    Folders.Add(newfolder);
                    file.Item2.RemoveAt(0);

                    newfolder.AddFile(file);
                }
            }
        }

        public override string ToString()
        {
            if (Files.Any())
                return string.Format("{0}({2})\\{1}", FolderName, string.Join(";", Folders), string.Join(";", Files));
            return string.Format("{0}\\{1}", FolderName, string.Join(";", Folders));
        }

        public void Reparent(PathFolder<T> newParent)
        {
            if (Parent != null)
                Parent.Folders.Remove(this);

            Parent = newParent;

            if (newParent != null)
            {
                // A same-named sibling under the new parent absorbs this folder's contents:
                // subfolders merge recursively and clashing files are renamed. This folder itself
                // is then not added to newParent's Folders.
                var findFolder = newParent.Folders.FirstOrDefault(f => f.FolderName.Equals(FolderName, StringComparison.InvariantCultureIgnoreCase));
                if (findFolder != null)
                {
                    // ToArray takes a copy because each Reparent call removes the child from the
                    // list being walked.
                    foreach (var childFolder in Folders.ToArray())
                    {
                        childFolder.Reparent(findFolder);
                    }
                    foreach (var childFile in Files.ToArray())
                    {
                        while (findFolder.Files.Any(f => f.FileName.Equals(childFile.FileName, StringComparison.InvariantCultureIgnoreCase)))
                        {
                            childFile.IncrementFileName();
                        }

                        childFile.Reparent(findFolder);
                    }
                }
                else
                    newParent.Folders.Add(this);
            }
        }

        public String GetFullPath()
        {
            // A root folder ends with a backslash, so a root named "C:" yields "C:\" and a child
            // "a" combines to "C:\a".
            if (Parent == null)
                return FolderName + @"\";
            else
                return Path.Combine(Parent.GetFullPath(), FolderName);
        }

        /// <summary>
        /// Depth-first: a folder's own files come before those of its subfolders, each in list
        /// order.
        /// </summary>
        public IEnumerable<PathWithData<T>> AllContainedFiles()
        {
            foreach (var file in Files)
            {
                yield return file;
            }

            foreach (var folder in Folders)
            {
                foreach (var file in folder.AllContainedFiles())
                {
                    yield return file;
                }
            }
        }
    }
}
