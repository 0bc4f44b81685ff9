/*
 * Covers StudyPaths in three areas. Legacy "models" backups move once into "model-backups", never
 * merging into an existing folder, and Baseline resolves to whichever of the two exists.
 * FindPortable searches from a document's folder upward for a study.json whose project id matches,
 * and returns a link to the folder where it was found.
 */
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;
using Xunit;

namespace Telretec.AltaVex.Tests.Core;

public class StudyPathsTests
{
    [Fact]
    public void MigratesLegacyBackupsOnceAndResolvesTheBaselineThere()
    {
        using var temp = new TempDir();
        Directory.CreateDirectory(temp.Combine("models", "baseline"));
        File.WriteAllText(temp.Combine("models", "baseline", "model.3dm"), "rhino");
        // The second call must be a no-op once the legacy folder is gone.
        StudyPaths.MigrateLegacyBackups(temp.Root);
        StudyPaths.MigrateLegacyBackups(temp.Root);
        Assert.False(Directory.Exists(temp.Combine("models")));
        Assert.Equal(temp.Combine("model-backups", "baseline"), StudyPaths.Baseline(temp.Root));
        // The file is moved with its contents, not recreated.
        Assert.Equal("rhino", File.ReadAllText(temp.Combine("model-backups", "baseline", "model.3dm")));
    }

    [Fact]
    public void MigrationNeverMergesAndBaselineFallsBackToTheLegacyFolder()
    {
        using var temp = new TempDir();
        Directory.CreateDirectory(temp.Combine("models", "baseline"));
        // When the new folder already exists, migration refuses to merge and leaves the legacy
        // folder in place.
        Directory.CreateDirectory(temp.Combine("model-backups"));
        StudyPaths.MigrateLegacyBackups(temp.Root);
        Assert.True(Directory.Exists(temp.Combine("models", "baseline")));
        // Baseline then falls back to the legacy location.
        Assert.Equal(temp.Combine("models", "baseline"), StudyPaths.Baseline(temp.Root));
    }

    [Fact]
    public void FindPortableSearchesTheDocumentFolderAndThreeParentsForTheProject()
    {
        using var temp = new TempDir();
        var id = Guid.NewGuid();
        // The stored project folder is "elsewhere", yet the link found later points at the folder
        // where study.json was read.
        void Study(string folder, Guid project)
        {
            var session = Studies.Session("Tower");
            Studies.Write(folder, session with { Schema = session.Schema with { Project = new(project, "elsewhere") } });
        }
        Study(temp.Root, id);
        // This nearer study.json is searched first but carries a different id, so the search moves
        // on.
        Study(temp.Combine("a", "b", "c"), Guid.Empty);
        // A corrupt study.json is skipped rather than ending the search.
        File.WriteAllText(temp.Combine("a", "study.json"), "{ not json");
        Directory.CreateDirectory(temp.Combine("a", "b", "c", "d"));

        // From a/b/c the search covers c, b, a and the root, which is the document folder plus
        // three parents, and it matches at the root.
        Assert.Equal(new StudyProjectLink(id, temp.Root), StudyPaths.FindPortable(temp.Combine("a", "b", "c", "doc.3dm"), id));
        // From d, three parents reach only a, so the root study is out of reach.
        Assert.Null(StudyPaths.FindPortable(temp.Combine("a", "b", "c", "d", "doc.3dm"), id));
        // An empty id never matches, even though c holds a study with that id.
        Assert.Null(StudyPaths.FindPortable(temp.Combine("a", "b", "c", "doc.3dm"), Guid.Empty));
        Assert.Null(StudyPaths.FindPortable(temp.Combine("doc.3dm"), Guid.NewGuid()));
    }
}
