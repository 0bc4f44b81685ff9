/*
 * Keeps one JSON project link for each component-and-document pair under the installation's
 * "projects" folder, and lists the saved studies registered in that folder. The file name is a
 * hash of the component GUID (32-digit "N" form), a newline and the document string.
 */
using Telretec.AltaVex.Protocol;
using Grasshopper;
using System.Text.Json;

namespace Telretec.AltaVex.Grasshopper.Plugin;

internal static class ProjectLinks
{
    private static string PathFor(Guid component, string document) =>
        Path.Combine(DesktopInstallation.Root, "projects",
            Application.StudyCompatibility.Hash(component.ToString("N") + "\n" + document) + ".json");

    /// <summary>The saved studies that the project links point at.</summary>
    internal static IReadOnlyList<Application.SavedStudyInfo> List() =>
        Application.SavedStudyCatalog.ListRegistered(Path.Combine(DesktopInstallation.Root, "projects"));

    internal static StudyProjectLink Read(Guid component, string document)
    {
        try
        {
            var path = PathFor(component, document);
            return File.Exists(path) ? JsonSerializer.Deserialize<StudyProjectLink>(File.ReadAllText(path)) : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Callers see a missing, unreadable or malformed link as null; other exception types
            // still propagate.
            return null;
        }
    }

    internal static void Save(Guid component, string document, StudyProjectLink link)
    {
        var path = PathFor(component, document);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(link));
        // The link is first written to a ".tmp" sibling and then moved over the target with
        // overwrite on, so an existing link is replaced whole rather than left half-written.
        File.Move(temp, path, true);
    }
}
