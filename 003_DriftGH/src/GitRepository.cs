using System;
using System.IO;
using LibGit2Sharp;

namespace DriftGH
{
    internal static class GitRepository
    {
        // Looks for the Git repository containing the file's folder.
        // Returns the discovered repository path, or null when there is none.
        public static string DiscoverRepoPath(string filePath)
        {
            // Discovery starts at the file's folder, so filePath must include a directory part.
            string repoPath = Repository.Discover(Path.GetDirectoryName(filePath));
            return repoPath;
        }

        // Computes the path of filePath relative to the repo's working directory,
        // using the platform's directory separator.
        public static string GetRelativePath(string repoPath, string filePath)
        {
            using (var repo = new Repository(repoPath))
            {
                string workingDir = repo.Info.WorkingDirectory;
                return MakeRelativePath(workingDir, filePath);
            }
        }

        /// <summary>
        /// Relative path via URIs; a base of C:\repo and file C:\repo\defs\a.gh give defs\a.gh.
        /// </summary>
        private static string MakeRelativePath(string basePath, string fullPath)
        {
            // Without the trailing separator the URI treats the last folder as a file name and the
            // result gains a leading folder segment.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                basePath += Path.DirectorySeparatorChar;

            var baseUri = new Uri(basePath);
            var fullUri = new Uri(fullPath);
            // MakeRelativeUri percent-escapes characters such as spaces, so they are unescaped
            // before the separators are swapped back.
            return Uri.UnescapeDataString(
                baseUri.MakeRelativeUri(fullUri).ToString()
            ).Replace('/', Path.DirectorySeparatorChar);
        }

        // Reads the committed (HEAD) version of a file as raw text, independent
        // of what's currently saved on disk. Returns null if the file isn't
        // tracked in HEAD yet (e.g. a brand-new .gh file never committed).
        public static string ReadHeadFileContent(string repoPath, string relativePath)
        {
            using (var repo = new Repository(repoPath))
            {
                // Tip is null in a repository with no commits yet, which is treated like an
                // untracked file.
                Commit headCommit = repo.Head.Tip;
                if (headCommit == null)
                    return null;

                // Git tree paths always use forward slashes, so platform separators from
                // GetRelativePath are converted first.
                TreeEntry entry = headCommit.Tree[relativePath.Replace('\\', '/')];
                // A directory or submodule at this path is not file content, so only a blob is
                // read.
                if (entry == null || entry.TargetType != TreeEntryTargetType.Blob)
                    return null;

                using (var reader = new StreamReader(((Blob)entry.Target).GetContentStream()))
                    return reader.ReadToEnd();
            }
        }

        // Stages the file and commits it; returns whether a commit was recorded.
        public static bool StageAndCommit(string repoPath, string relativePath, string message)
        {
            using (var repo = new Repository(repoPath))
            {
                Commands.Stage(repo, relativePath);
                // Falls back to a fixed identity when no user name and email are configured, so a
                // commit can still be made.
                var signature = repo.Config.BuildSignature(DateTimeOffset.Now)
                                 ?? new Signature("DriftGH", "gittoolgh@local", DateTimeOffset.Now);
                try
                {
                    repo.Commit(
                        string.IsNullOrWhiteSpace(message) ? "Update via DriftGH" : message,
                        signature,
                        signature);
                    return true;
                }
                catch (EmptyCommitException)
                {
                    // Staging reported no change — the working copy's content
                    // already matches HEAD, so there's nothing to commit.
                    return false;
                }
            }
        }
    }
}
