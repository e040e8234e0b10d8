using System.IO;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <summary>
/// En opgave der var åben da programmet sidst lukkede uden at gemme. Er <see cref="TargetPath"/> sat,
/// har opgaven en fil på disken; <c>null</c> er et udkast der aldrig blev gemt.
/// </summary>
public sealed record RecoveryItem(
    string DiagramId,
    string Name,
    DateTime SavedUtc,
    string RecoveryPath,
    string? TargetPath)
{
    public bool IsNew => TargetPath is null;

    public string WhenLabel
    {
        get
        {
            DateTime local = SavedUtc.ToLocalTime();
            TimeSpan age = DateTime.Now - local;
            if (age.TotalMinutes < 60)
            {
                return $"for {Math.Max(1, (int)age.TotalMinutes)} min. siden";
            }

            if (local.Date == DateTime.Today)
            {
                return $"i dag {local:HH:mm}";
            }

            if (local.Date == DateTime.Today.AddDays(-1))
            {
                return $"i går {local:HH:mm}";
            }

            return local.ToString("d. MMM HH:mm");
        }
    }
}

/// <summary>
/// Gemmer de åbne opgaver i en gendannelsesmappe, så de efter en uventet lukning kan vises og genoprettes.
/// </summary>
public sealed class RecoveryStore
{
    private static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(3);

    private readonly DiagramStore _store;

    public string Folder { get; }

    public RecoveryStore(DiagramStore store)
    {
        _store = store;
        Folder = Path.Combine(store.RootFolder, ".gendannelse");
        Directory.CreateDirectory(Folder);
    }

    private string PathFor(string diagramId) => Path.Combine(Folder, diagramId + DiagramStore.FileExtension);

    public void Write(SequenceDiagram diagram)
    {
        try
        {
            string temp = PathFor(diagram.Id) + ".tmp";
            File.WriteAllText(temp, _store.Serialize(diagram));
            File.Move(temp, PathFor(diagram.Id), overwrite: true);
        }
        catch
        {
            // Gendannelsen er sekundær til selve redigeringen; en mislykket passage må ikke standse den.
        }
    }

    public void Clear(string diagramId)
    {
        try
        {
            string path = PathFor(diagramId);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Finder gendannelsesfiler der er nyere end opgavens gemte fil, nyeste først.
    /// Forældede og ulæselige gendannelsesfiler slettes.
    /// </summary>
    public IReadOnlyList<RecoveryItem> FindPending()
    {
        List<RecoveryItem> items = [];
        if (!Directory.Exists(Folder))
        {
            return items;
        }

        foreach (string file in Directory.EnumerateFiles(Folder, "*" + DiagramStore.FileExtension))
        {
            try
            {
                string diagramId = Path.GetFileNameWithoutExtension(file);
                DateTime savedUtc = File.GetLastWriteTimeUtc(file);
                string? targetPath = _store.FindPath(diagramId);

                if (targetPath is not null && File.GetLastWriteTimeUtc(targetPath) + Tolerance >= savedUtc)
                {
                    File.Delete(file);
                    continue;
                }

                SequenceDiagram diagram = _store.Load(file);
                items.Add(new RecoveryItem(diagramId, diagram.Name, savedUtc, file, targetPath));
            }
            catch
            {
                try { File.Delete(file); } catch { }
            }
        }

        return items.OrderByDescending(item => item.SavedUtc).ToList();
    }

    public void Restore(RecoveryItem item)
    {
        SequenceDiagram diagram = _store.Load(item.RecoveryPath);
        _store.Save(diagram, item.TargetPath);
        Clear(item.DiagramId);
    }

    public void Discard(RecoveryItem item) => Clear(item.DiagramId);
}
