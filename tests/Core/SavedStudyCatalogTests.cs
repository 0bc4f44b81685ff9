using System.Text.Json;
using Telretec.AltaVex.Application;
using Telretec.AltaVex.Protocol;
using Xunit;

namespace Telretec.AltaVex.Tests.Core;

public class SavedStudyCatalogTests
{
    // Three slider values times two listed values: six combinations.
    static StudySession Study(string project, long next = 0) =>
        Studies.Session(project, new("a", "A", 0, 2, 1), new("b", "B", 0, 0, 1, Values: [1.5m, 2.5m])) with { NextIndex = next };

    [Fact]
    public void ReadsTotalRecordedAndCompletionOfAStudyFolder()
    {
        using var temp = new TempDir();
        Studies.Write(temp.Root, Study("Tower", next: 6), cases: 6);
        var study = SavedStudyCatalog.Read(temp.Root + Path.DirectorySeparatorChar);
        Assert.Equal((6L, 6L, true), (study.Total, study.Recorded, study.Completed));
        Assert.Equal($"Tower · 6/6 · Completed · {temp.Root}", study.Label);
    }

    [Fact]
    public void ReadRefusesRelativePathsAndUnsupportedOrInconsistentStudies()
    {
        Assert.Throws<InvalidDataException>(() => SavedStudyCatalog.Read(Path.Combine("relative", "study")));
        var valid = Study("Tower");
        var broken = new (StudySession Session, int Cases)[]
        {
            (valid with { FormatVersion = 1 }, 0),
            (valid with { Schema = valid.Schema with { Variables = [new("a", "A", 2, 1, 1)] } }, 0),
            (valid with { NextIndex = 7 }, 0),
            (valid, 7),
        };
        foreach (var (session, cases) in broken)
        {
            using var temp = new TempDir();
            Studies.Write(temp.Root, session, cases);
            Assert.Throws<InvalidDataException>(() => SavedStudyCatalog.Read(temp.Root));
        }
    }

    [Fact]
    public void ListRegisteredSkipsBrokenLinksAndEmptyStudiesKeepsOneEntryPerFolderSortedByProject()
    {
        using var temp = new TempDir();
        var links = Directory.CreateDirectory(temp.Combine("links")).FullName;
        void Link(string file, string folder) =>
            File.WriteAllText(Path.Combine(links, file), JsonSerializer.Serialize(new StudyProjectLink(Guid.NewGuid(), folder), Studies.Json));
        string Saved(string name, string project, int cases)
        {
            Studies.Write(temp.Combine(name), Study(project, cases), cases);
            return temp.Combine(name);
        }

        Link("1.json", Saved("s1", "tower", 2));
        Link("2.json", Saved("s2", "Bridge", 1));
        Link("3.json", temp.Combine("s1") + Path.DirectorySeparatorChar);
        Link("4.json", Saved("s3", "Atrium", 0));
        Link("5.json", temp.Combine("missing"));
        File.WriteAllText(Path.Combine(links, "6.json"), "{ not json");

        var studies = SavedStudyCatalog.ListRegistered(links);
        Assert.Equal(new[] { "Bridge · 1/6 · Partial · " + temp.Combine("s2"), "tower · 2/6 · Partial · " + temp.Combine("s1") },
            studies.Select(s => s.Label));
    }
}
