/*
 * Stores sequence diagrams as indented JSON files with the .hmseq extension in a folder tree under
 * one root directory, and reads them back as full models or as lightweight summaries. Folder paths
 * are relative strings joined with '/', and each segment passes through SafeName before it touches
 * the disk. Directories whose names start with a dot, such as the thumbnail folder, are skipped by
 * listing, counting and searching. Saving finds a diagram's current file by id, renames it to
 * match the diagram's name, and writes through a temporary file. Loading upgrades old reset flags
 * into jump elements.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Persists diagrams as .hmseq files in a nested folder tree. The root folder has no name: it is
/// just the place where diagrams that live in no folder are kept (<see cref="RootFolder"/>).
/// Folders nest indefinitely, so this is a tree, not a flat list.
/// </summary>
public sealed class DiagramStore
{
    public const string FileExtension = ".hmseq";
    public const char FolderSeparator = '/';

    /// <summary>
    /// Enums are written as their names rather than numbers, and null properties are left out of
    /// the file, so Serialize, Deserialize, Load and Save all share one on-disk format.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public string RootFolder { get; }
    public string ThumbnailFolder { get; }
    public FavouriteStore Favourites { get; }

    /// <param name="rootFolder">Overrides the per-user storage folder.</param>
    public DiagramStore(string? rootFolder = null)
    {
        // With no override, the store sits in a fixed per-user path under the application-data
        // folder.
        RootFolder = rootFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RalleLix", "Sequence", "Diagrammer");
        // The thumbnail folder starts with a dot, so LoadFolders, CountIn and Descend treat it as
        // hidden and never show it as a user folder.
        ThumbnailFolder = Path.Combine(RootFolder, ".miniaturer");
        Directory.CreateDirectory(RootFolder);
        Directory.CreateDirectory(ThumbnailFolder);
        Favourites = new FavouriteStore(RootFolder);
    }

    // --- Folders -------------------------------------------------------------------------------

    /// <summary>Splits a slash-separated relative path into sanitised folder names.</summary>
    private static string[] Segments(string relative)
    {
        // Both slash kinds are accepted and empty pieces are dropped, so "a//b/" gives ["a", "b"],
        // and null or "" gives no segments, which makes FolderPath return RootFolder itself.
        var parts = (relative ?? "").Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        // SafeName trims leading and trailing dots from each segment, so ".." or "." turns into
        // "Ny mappe" and ".x" into "x"; a folder created through this path can therefore never be
        // hidden.
        return [.. parts.Select(SafeName)];
    }

    public string FolderPath(string relative) =>
        Path.Combine([RootFolder, .. Segments(relative)]);

    public bool FolderExists(string relative) => Directory.Exists(FolderPath(relative));

    /// <summary>The folder a folder lives in, or null if it sits in the root.</summary>
    public static string? ParentOf(string relative)
    {
        // Unlike Segments, this splits on '/' only, so it expects paths built by Join. For
        // example, "a/b/c" gives "a/b", while "a" gives null.
        var parts = relative.Split(FolderSeparator, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 1 ? string.Join(FolderSeparator, parts[..^1]) : null;
    }

    public static string NameOf(string relative)
    {
        var parts = relative.Split(FolderSeparator, StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[^1] : "";
    }

    public static string Join(string? parent, string name) =>
        string.IsNullOrEmpty(parent) ? name : parent + FolderSeparator + name;

    /// <summary>Sub-folders of a folder, skipping hidden ones such as the thumbnail folder.</summary>
    public IReadOnlyList<DiagramFolder> LoadFolders(string? parent = null)
    {
        // Null or "" means the root; any other value goes through FolderPath and is therefore
        // sanitised.
        var directory = string.IsNullOrEmpty(parent) ? RootFolder : FolderPath(parent);
        if (!Directory.Exists(directory))
            return [];

        var folders = new List<DiagramFolder>();
        foreach (var path in Directory.EnumerateDirectories(directory))
        {
            var name = Path.GetFileName(path);
            // Skips hidden folders, the thumbnail folder among them.
            if (name.StartsWith('.'))
                continue;
            folders.Add(new DiagramFolder
            {
                Name = name,
                RelativePath = Join(parent, name),
                Path = path,
                DiagramCount = CountIn(path),
                HasChildren = Directory.EnumerateDirectories(path).Any(child =>
                    !Path.GetFileName(child).StartsWith('.')),
            });
        }
        // Sorted by name using the current culture and ignoring case, so the order matches what a
        // user expects to see rather than ordinal order.
        return [.. folders.OrderBy(folder => folder.Name, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>Every folder in the tree, depth-first.</summary>
    public IReadOnlyList<DiagramFolder> AllFolders(string? parent = null)
    {
        // Pre-order: each folder comes just before its own sub-folders, and every level is sorted
        // by name as LoadFolders returns it. For example, a, a/x, b.
        var result = new List<DiagramFolder>();
        foreach (var folder in LoadFolders(parent))
        {
            result.Add(folder);
            result.AddRange(AllFolders(folder.RelativePath));
        }
        return result;
    }

    /// <summary>How many diagrams are in a folder, counting its sub-folders.</summary>
    private static int CountIn(string directory)
    {
        // Counts only files with the .hmseq extension directly in this directory, then adds each
        // non-hidden sub-folder's count recursively.
        var count = Directory.EnumerateFiles(directory, "*" + FileExtension).Count();
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            if (!Path.GetFileName(child).StartsWith('.'))
                count += CountIn(child);
        }
        return count;
    }

    /// <summary>Every diagram in the store, recursively.</summary>
    public int CountAll() => CountIn(RootFolder);

    public string CreateFolder(string relative)
    {
        var path = FolderPath(relative);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Renames a folder in place and returns its new relative path.</summary>
    public string RenameFolder(string relative, string newName)
    {
        // Only the last segment changes. For example, renaming "a/b" to "c" gives "a/c". The
        // comparison ignores case, so when the target equals the current path, no move is made.
        var target = Join(ParentOf(relative), SafeName(newName));
        if (!string.Equals(target, relative, StringComparison.OrdinalIgnoreCase))
            Directory.Move(FolderPath(relative), FolderPath(target));
        return target;
    }

    /// <summary>
    /// Deletes a folder, keeping what is in it: diagrams and sub-folders are moved up into the
    /// folder's parent (the root, for a top-level folder).
    /// </summary>
    public void DeleteFolder(string relative)
    {
        // A folder that does not exist is ignored rather than reported.
        var directory = FolderPath(relative);
        if (!Directory.Exists(directory))
            return;

        var parent = ParentOf(relative);
        var parentDirectory = parent != null ? FolderPath(parent) : RootFolder;
        Directory.CreateDirectory(parentDirectory);

        // Name clashes in the parent get a " (2)"-style suffix, so nothing is overwritten. Only
        // .hmseq files and sub-folders are moved up; any other file still in the folder is removed
        // by the recursive delete below.
        foreach (var file in Directory.EnumerateFiles(directory, "*" + FileExtension))
            File.Move(file, UniquePath(parentDirectory, Path.GetFileName(file)));
        foreach (var folder in Directory.EnumerateDirectories(directory))
            Directory.Move(folder, UniqueDirectory(parentDirectory, Path.GetFileName(folder)));

        Directory.Delete(directory, recursive: true);
    }

    /// <summary>
    /// The separator is appended before the prefix test so that "ab" does not count as inside "a",
    /// while "a/b" does; a folder also counts as inside itself.
    /// </summary>
    public static bool IsInside(string folder, string possibleParent) =>
        string.Equals(folder, possibleParent, StringComparison.OrdinalIgnoreCase)
            || folder.StartsWith(possibleParent + FolderSeparator, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Moves a folder under another (<paramref name="newParent"/> is null for the root). Refuses a
    /// move into itself or one of its own sub-folders, and returns the folder's unchanged path then.
    /// </summary>
    public string MoveFolder(string relative, string? newParent)
    {
        // Moving "a" into "a" or into "a/b" would put a folder inside itself, so the call returns
        // the path unchanged.
        if (newParent != null && IsInside(newParent, relative))
            return relative;
        // The root is compared as "", so a top-level folder moved to null, or any folder moved to
        // its current parent, is left where it is.
        if (string.Equals(ParentOf(relative) ?? "", newParent ?? "", StringComparison.OrdinalIgnoreCase))
            return relative;

        // Creates the new parent if needed. If a sibling of the same name exists there, the moved
        // folder becomes "name (2)" and so on.
        var target = UniqueDirectory(
            string.IsNullOrEmpty(newParent) ? RootFolder : CreateFolder(newParent), NameOf(relative));
        Directory.Move(FolderPath(relative), target);
        // Built from the directory's actual name, so the returned relative path includes any
        // suffix UniquePath or UniqueDirectory added.
        return Join(newParent, Path.GetFileName(target));
    }

    /// <summary>Moves a diagram file into a (possibly different) folder; null puts it in the root.</summary>
    public void MoveToFolder(DiagramSummary summary, string? folder)
    {
        var directory = folder == null ? RootFolder : CreateFolder(folder);
        var target = Path.Combine(directory, Path.GetFileName(summary.FilePath));
        // The file is already in the requested folder, so moving it onto itself is skipped.
        if (string.Equals(target, summary.FilePath, StringComparison.OrdinalIgnoreCase))
            return;
        File.Move(summary.FilePath, UniquePath(directory, Path.GetFileName(summary.FilePath)));
    }

    // --- Reading -------------------------------------------------------------------------------

    /// <summary>The diagrams directly in a folder, newest first.</summary>
    public IReadOnlyList<DiagramSummary> LoadSummaries(string? folder = null) =>
        LoadFrom(folder == null ? RootFolder : FolderPath(folder), folder);

    public IReadOnlyList<DiagramSummary> LoadFrom(string directory, string? folder, bool thumbnailBesideFile = false)
    {
        if (!Directory.Exists(directory))
            return [];

        var results = new List<DiagramSummary>();
        foreach (var file in Directory.EnumerateFiles(directory, "*" + FileExtension))
        {
            try
            {
                var diagram = Load(file);
                // Thumbnails normally live in the hidden folder keyed by diagram id. With
                // thumbnailBesideFile, a .png with the same base name next to the diagram file is
                // used instead.
                var thumbnail = thumbnailBesideFile ? Path.ChangeExtension(file, ".png") : ThumbnailPathFor(diagram.Id);
                results.Add(new DiagramSummary
                {
                    Id = diagram.Id,
                    FilePath = file,
                    Name = diagram.Name,
                    Description = diagram.Description,
                    Mode = diagram.Mode,
                    ModifiedUtc = diagram.ModifiedUtc,
                    StepCount = diagram.Elements.Count(element => element.Kind == ElementKind.Step),
                    VariableCount = diagram.Variables.Count,
                    ThumbnailPath = File.Exists(thumbnail) ? thumbnail : null,
                    FolderName = folder,
                    IsFavourite = Favourites.Contains(diagram.Id),
                });
            }
            catch
            {
                // An unreadable file (left open in another program, half-written) is skipped, not fatal.
            }
        }
        // Newest first, by the ModifiedUtc stored inside each file rather than the file system's
        // time stamp.
        return [.. results.OrderByDescending(result => result.ModifiedUtc)];
    }

    /// <summary>Every diagram in the store, the root's and every folder's.</summary>
    public IReadOnlyList<DiagramSummary> LoadAllSummaries()
    {
        // The root's diagrams plus every folder's, each tagged with its folder. The result is
        // sorted again so the order is global rather than per folder.
        var all = new List<DiagramSummary>(LoadSummaries());
        foreach (var folder in AllFolders())
            all.AddRange(LoadSummaries(folder.RelativePath));
        return [.. all.OrderByDescending(result => result.ModifiedUtc)];
    }

    public string ThumbnailPathFor(string diagramId) =>
        Path.Combine(ThumbnailFolder, diagramId + ".png");

    // --- Serialisation -------------------------------------------------------------------------

    public string Serialize(SequenceDiagram diagram) => JsonSerializer.Serialize(diagram, Options);

    /// <summary>
    /// A JSON literal null deserialises to null, which is turned into an exception here so callers
    /// always get a model or an error.
    /// </summary>
    public SequenceDiagram Deserialize(string json) =>
        JsonSerializer.Deserialize<SequenceDiagram>(json, Options)
            ?? throw new InvalidDataException("Øjebliksbilledet kunne ikke læses.");

    public SequenceDiagram Load(string filePath)
    {
        var diagram = JsonSerializer.Deserialize<SequenceDiagram>(File.ReadAllText(filePath), Options)
            ?? throw new InvalidDataException($"Filen '{Path.GetFileName(filePath)}' kunne ikke læses som et sekvensdiagram.");
        // Every loaded diagram is upgraded at once, so a model that goes from Load to Save is
        // written back without any reset flag.
        ConvertResetsToJumps(diagram);
        return diagram;
    }

    /// <summary>Turns the old per-step reset flag into a real loop-back arrow to the breakpoint.</summary>
    private static void ConvertResetsToJumps(SequenceDiagram diagram)
    {
        // Steps that still carry the reset flag are the only ones that need conversion; without
        // any, the diagram is left as it is.
        var resettingSteps = diagram.Elements.Where(element => element.ResetsToStart).ToList();
        if (resettingSteps.Count == 0)
            return;

        var steps = diagram.Elements.Where(element => element.Kind == ElementKind.Step).ToList();
        // The target is the step marked initial or, failing that, the step with the smallest Y
        // (the topmost).
        var breakpoint = steps.FirstOrDefault(step => step.IsInitial) ?? steps.OrderBy(step => step.Y).FirstOrDefault();
        foreach (var step in resettingSteps)
        {
            // The flag and condition are cleared even when no jump is made, which happens when
            // there is no step or the step is the target itself.
            step.ResetsToStart = false;
            var condition = step.ResetCondition;
            step.ResetCondition = "";
            if (breakpoint == null || ReferenceEquals(step, breakpoint))
                continue;

            // The jump is placed 90 below the step. For example, a step at Y 100 with height 60
            // gets a 90×34 jump at Y 250, labelled with the target step's text and carrying the
            // old reset condition.
            var jump = new DiagramElement
            {
                Kind = ElementKind.Jump,
                X = step.X,
                Y = step.Y + step.Height + 90,
                Width = 90,
                Height = 34,
                Text = breakpoint.Text,
                Condition = condition,
            };
            jump.SetParents(new[] { step.Id });
            diagram.Elements.Add(jump);
        }
    }

    /// <summary>The file a diagram with this id now lives in, wherever the user has put it.</summary>
    public string? FindPath(string diagramId)
    {
        // Tries the cheap lookups first: a file named after the id in the root, then in every
        // folder. Only if none exists does it read each file's id.
        var fileName = diagramId + FileExtension;
        if (File.Exists(Path.Combine(RootFolder, fileName)))
            return Path.Combine(RootFolder, fileName);

        foreach (var directory in Folders())
        {
            var candidate = Path.Combine(directory, fileName);
            if (File.Exists(candidate))
                return candidate;
        }

        foreach (var directory in Folders())
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*" + FileExtension))
            {
                if (IdOf(file) == diagramId)
                    return file;
            }
        }
        return null;
    }

    /// <summary>
    /// Lazily yields the root, then every non-hidden folder in depth-first order, so FindPath stops
    /// enumerating as soon as it finds a match.
    /// </summary>
    private IEnumerable<string> Folders()
    {
        yield return RootFolder;
        foreach (var folder in Descend(RootFolder))
            yield return folder;
    }

    private static IEnumerable<string> Descend(string directory)
    {
        foreach (var child in Directory.EnumerateDirectories(directory))
        {
            if (Path.GetFileName(child).StartsWith('.'))
                continue;
            yield return child;
            foreach (var grandchild in Descend(child))
                yield return grandchild;
        }
    }

    private static string UniqueDirectory(string parent, string name)
    {
        var candidate = Path.Combine(parent, name);
        if (!Directory.Exists(candidate))
            return candidate;
        // Same numbering as UniquePath, with no extension: "Plan", then "Plan (2)", "Plan (3)".
        for (var attempt = 2; ; attempt++)
        {
            candidate = Path.Combine(parent, $"{name} ({attempt})");
            if (!Directory.Exists(candidate))
                return candidate;
        }
    }

    /// <summary>The diagram's id, read without deserialising the whole model.</summary>
    private static string? IdOf(string path)
    {
        try
        {
            // Any read or parse failure, or an Id value that is not a string, is caught and gives
            // null, so one bad file does not stop the search in FindPath.
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // Matches the property name without regard to case, so "id" and "Id" are both
                // found.
                if (string.Equals(property.Name, nameof(SequenceDiagram.Id), StringComparison.OrdinalIgnoreCase))
                    return property.Value.GetString();
            }
        }
        catch { }
        return null;
    }

    /// <summary>Where a new diagram in <paramref name="folder"/> must be saved, without writing it.</summary>
    public string PathIn(SequenceDiagram diagram, string? folder) =>
        UniquePath(folder == null ? RootFolder : CreateFolder(folder), FileNameFor(diagram));

    /// <summary>
    /// SafeName maps an empty name to "Ny mappe", and that result is turned into "Sekvens" here; a
    /// diagram literally named "Ny mappe" therefore also gets "Sekvens.hmseq".
    /// </summary>
    public static string FileNameFor(SequenceDiagram diagram)
    {
        var name = SafeName(diagram.Name);
        return (name.Length == 0 || name == "Ny mappe" ? "Sekvens" : name) + FileExtension;
    }

    public string Save(SequenceDiagram diagram, string? filePath = null)
    {
        diagram.ModifiedUtc = DateTime.UtcNow;
        // An explicit path wins. Otherwise the diagram's existing file is found by id and renamed
        // if its name changed. If no file has the id, a new unique file in the root is used.
        var target = filePath
            ?? Renamed(FindPath(diagram.Id), diagram)
            ?? UniquePath(RootFolder, FileNameFor(diagram));
        // Ensures the target's folder exists, which matters when a caller passes a path in a
        // folder that is not there yet.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);

        // The full JSON is written to a side file first and then moved over the target. The
        // existing file is therefore replaced only once the new content is completely on disk.
        var temporary = target + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(diagram, Options));
        File.Move(temporary, target, overwrite: true);
        return target;
    }

    /// <summary>
    /// Keeps the file name in step with the diagram's name.
    /// Returns the file's current path when the diagram should keep its existing name.
    /// </summary>
    private static string? Renamed(string? current, SequenceDiagram diagram)
    {
        if (current == null)
            return null;
        var desired = FileNameFor(diagram);
        if (string.Equals(Path.GetFileName(current), desired, StringComparison.OrdinalIgnoreCase))
            return current;

        // The file stays in its folder; only its name changes, with a suffix if the desired name
        // is taken.
        var target = UniquePath(Path.GetDirectoryName(current)!, desired);
        try
        {
            File.Move(current, target);
            return target;
        }
        catch
        {
            // If the rename fails, Save still writes to the old path, so the content is saved
            // under the previous file name.
            return current;
        }
    }

    public void Delete(DiagramSummary summary)
    {
        if (File.Exists(summary.FilePath))
            File.Delete(summary.FilePath);
        // Thumbnails are keyed by id, so this removes the one in the hidden folder, not a .png
        // beside the file.
        var thumbnail = ThumbnailPathFor(summary.Id);
        if (File.Exists(thumbnail))
            File.Delete(thumbnail);
        Favourites.Forget(summary.Id);
    }

    public SequenceDiagram Duplicate(DiagramSummary summary)
    {
        var diagram = Load(summary.FilePath);
        // A fresh id keeps the copy apart from the source in FindPath, thumbnails and favourites.
        // The "N" format gives 32 hex digits without hyphens.
        diagram.Id = Guid.NewGuid().ToString("N");
        diagram.Name = diagram.Name + " (kopi)";
        diagram.CreatedUtc = DateTime.UtcNow;
        var directory = Path.GetDirectoryName(summary.FilePath)!;
        // Saved next to the source under a unique name. Passing the path skips the id lookup in
        // Save, which would find nothing for the new id anyway.
        Save(diagram, UniquePath(directory, FileNameFor(diagram)));
        return diagram;
    }

    public static string SafeName(string name)
    {
        // Characters that are invalid in file names become '_'. Whitespace is then trimmed, then
        // dots, so "  ..Plan.. " becomes "Plan".
        var cleaned = new string(name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character).ToArray()).Trim().Trim('.');
        return cleaned.Length == 0 ? "Ny mappe" : cleaned;
    }

    /// <summary>Appends " (2)", " (3)" … to a file name until it no longer collides.</summary>
    private static string UniquePath(string directory, string fileName)
    {
        var candidate = Path.Combine(directory, fileName);
        if (!File.Exists(candidate))
            return candidate;

        // The counter goes between name and extension: if "Plan.hmseq" exists, it tries "Plan
        // (2).hmseq", then "Plan (3).hmseq", until a free name is found.
        var baseName = Path.GetFileNameWithoutExtension(fileName);
        var extension = Path.GetExtension(fileName);
        for (var attempt = 2; ; attempt++)
        {
            candidate = Path.Combine(directory, $"{baseName} ({attempt}){extension}");
            if (!File.Exists(candidate))
                return candidate;
        }
    }
}
