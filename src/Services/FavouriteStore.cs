using System.IO;
using System.Text.Json;

namespace SequenceByRalleLix.Services;

/// <summary>
/// The diagrams the user has starred, by id, so a star follows a diagram into any folder. Kept in
/// a dot file in the store's root, which DiagramStore never lists.
/// </summary>
public sealed class FavouriteStore
{
    private readonly string _path;
    private readonly HashSet<string> _ids;

    public FavouriteStore(string rootFolder)
    {
        _path = Path.Combine(rootFolder, ".favoritter.json");
        try
        {
            _ids = File.Exists(_path)
                ? new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path)) ?? [])
                : [];
        }
        catch
        {
            // A damaged file costs the stars, never the start screen.
            _ids = [];
        }
    }

    public bool Contains(string diagramId) => _ids.Contains(diagramId);

    /// <summary>Marks or unmarks a diagram as a favourite.</summary>
    public void Set(string diagramId, bool favourite)
    {
        if (favourite ? _ids.Add(diagramId) : _ids.Remove(diagramId))
            Write();
    }

    public void Forget(string diagramId) => Set(diagramId, false);

    private void Write()
    {
        try
        {
            var temporary = _path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(_ids.Order().ToList()));
            File.Move(temporary, _path, overwrite: true);
        }
        catch
        {
            // The star stays for this session; it is written again with the next change.
        }
    }
}
