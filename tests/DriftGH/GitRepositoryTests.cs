/*
 * End-to-end check of committing a definition with GitRepository and diffing it against disk. It
 * sets up a fresh repository in a temp folder and saves a definition into a subfolder. It commits
 * through GitRepository, then edits, removes and adds objects. GhxDiff then compares the HEAD copy
 * with the file on disk.
 */
using DriftGH;
using Grasshopper.Kernel;
using LibGit2Sharp;
using static Collab.Tests.DriftGrasshopper.Canvas;

namespace Collab.Tests.DriftGH;

public class GitRepositoryTests
{
    [Fact]
    public void CommittedDefinition_IsComparedWithTheFileOnDisk()
    {
        var folder = Directory.CreateTempSubdirectory("collab-git-").FullName;
        Repository.Init(folder);
        var path = Path.Combine(folder, "defs", "main.ghx");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var doc = new GH_Document();
        Slider(doc);
        var changed = Slider(doc);
        var dropped = Panel(doc);
        GhDocumentSnapshot.SaveToFile(doc, path);

        // The repository is found from the file path, and the path is then made relative to the
        // repository root, giving defs/main.ghx.
        var repo = GitRepository.DiscoverRepoPath(path);
        var relative = GitRepository.GetRelativePath(repo, path);
        // Before the first commit, HEAD holds no copy of the file, so the read returns null.
        Assert.Null(GitRepository.ReadHeadFileContent(repo, relative));
        Assert.True(GitRepository.StageAndCommit(repo, relative, "first"));

        changed.NickName = "height";
        doc.RemoveObject(dropped, false);
        var added = Addition(doc);
        GhDocumentSnapshot.SaveToFile(doc, path);

        var head = GhDocumentSnapshot.LoadFromXmlString(GitRepository.ReadHeadFileContent(repo, relative));
        var diff = GhxDiff.Compare(head, GhDocumentSnapshot.LoadFromFile(path));

        Assert.Equal(Path.Combine("defs", "main.ghx"), relative);
        // The diff is sorted by change type before comparing, so its own order does not matter.
        // The modified slider is listed under its new nickname.
        Assert.Equal(new[]
        {
            (GhxChangeType.Added, "Addition \"A+B\""),
            (GhxChangeType.Removed, "Panel"),
            (GhxChangeType.Modified, "Number Slider \"height\""),
        }, diff.Select(d => (d.ChangeType, d.DisplayName)).OrderBy(d => d.ChangeType));
        // The file changed since the first commit, so an empty message still commits. Committing
        // again with nothing changed returns false.
        Assert.True(GitRepository.StageAndCommit(repo, relative, ""));
        Assert.False(GitRepository.StageAndCommit(repo, relative, "nothing"));
        // After the commit, HEAD matches the in-memory document, so the diff is empty.
        Assert.Empty(GhxDiff.Compare(GhDocumentSnapshot.LoadFromXmlString(GitRepository.ReadHeadFileContent(repo, relative)), doc));
    }
}
