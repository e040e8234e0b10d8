/*
 * Checks the stores that work on disk. DiagramStore is tested for save, load, copy, favourites and
 * folders in a temporary directory. RecoveryStore is tested for offering unsaved drafts, and
 * UpdateCheck against a local HTTP listener. Where persistence matters, a second DiagramStore is
 * opened on the same folder, so the value must come from disk.
 */
using System.Net;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;
using SequenceByRalleLix.Views;
using Xunit;

namespace SequenceByRalleLix.Tests;

public class StoreTests
{
    /// <summary>
    /// Smallest diagram that is worth saving: one initial step and one input.
    /// </summary>
    private static SequenceDiagram Diagram(string name)
    {
        var diagram = new SequenceDiagram { Name = name };
        diagram.Elements.Add(new DiagramElement { Kind = ElementKind.Step, Text = "0", IsInitial = true });
        diagram.Variables.Add(new PlcVariable { Name = "Start", Kind = VariableKind.Input, Address = "I0.0" });
        return diagram;
    }

    [Fact]
    public void DiagramsAreSavedLoadedDuplicatedAndDeleted()
    {
        using var folder = new TempFolder();
        var store = new DiagramStore(folder.Path);
        var path = store.Save(Diagram("Blandeanlæg"));

        var loaded = store.Load(path);
        Assert.Equal("Blandeanlæg", loaded.Name);
        Assert.Equal("Start", loaded.Variables.Single().Name);

        // Duplicate writes a second diagram with a suffixed name and a new Id, so two summaries
        // follow.
        var summary = store.LoadSummaries().Single();
        var copy = store.Duplicate(summary);
        Assert.Equal("Blandeanlæg (kopi)", copy.Name);
        Assert.Equal(2, store.LoadSummaries().Count);

        // The favourite flag is read back through a new store on the same folder.
        store.Favourites.Set(summary.Id, true);
        Assert.True(new DiagramStore(folder.Path).LoadSummaries().Single(s => s.Id == summary.Id).IsFavourite);

        // Deleting removes the file and the favourite entry, leaving only the copy.
        store.Delete(summary);
        Assert.False(File.Exists(path));
        Assert.False(new DiagramStore(folder.Path).Favourites.Contains(summary.Id));
        Assert.Equal(copy.Id, store.LoadSummaries().Single().Id);
    }

    [Fact]
    public void FoldersAreCreatedRenamedMovedAndDeletedWithoutLosingDiagrams()
    {
        using var folder = new TempFolder();
        var store = new DiagramStore(folder.Path);
        store.CreateFolder("Skole");
        store.CreateFolder("Skole/Opgaver");
        // PathIn places Lys in the nested folder. LoadFolders lists only the top-level Skole, and
        // its DiagramCount of 1 includes the diagram one level down.
        store.Save(Diagram("Lys"), store.PathIn(Diagram("Lys"), "Skole/Opgaver"));
        store.Save(Diagram("Port"));

        Assert.Equal(["Skole"], store.LoadFolders().Select(f => f.Name));
        Assert.Equal(1, store.LoadFolders().Single().DiagramCount);

        // Renaming returns the new relative path. Moving a folder onto its own place returns that
        // path unchanged, and moving it to null lifts it to the top level as Opgaver.
        var renamed = store.RenameFolder("Skole", "Hold 1");
        Assert.Equal("Hold 1", renamed);
        Assert.Equal("Hold 1/Opgaver", store.MoveFolder("Hold 1/Opgaver", "Hold 1/Opgaver"));
        Assert.Equal("Opgaver", store.MoveFolder("Hold 1/Opgaver", null));

        // Port is the only top-level diagram before the move, and Lys stays with its folder
        // through both the rename and the move.
        var port = store.LoadSummaries().Single();
        store.MoveToFolder(port, "Hold 1");
        Assert.Equal("Port", store.LoadSummaries("Hold 1").Single().Name);
        Assert.Equal("Lys", store.LoadSummaries("Opgaver").Single().Name);

        // Deleting folders keeps their diagrams: both end up at the top level.
        store.DeleteFolder("Opgaver");
        store.DeleteFolder("Hold 1");
        Assert.Empty(store.LoadFolders());
        Assert.Equal(["Lys", "Port"], store.LoadSummaries().Select(s => s.Name).Order());
    }

    [Fact]
    public void RecoveryOffersUnsavedWorkAndDropsStaleCopies()
    {
        using var folder = new TempFolder();
        var store = new DiagramStore(folder.Path);
        var recovery = new RecoveryStore(store);

        // A draft that was never saved is pending and marked IsNew. Restore saves it to the store
        // and removes it from the pending list.
        var draft = Diagram("Udkast");
        recovery.Write(draft);
        var item = recovery.FindPending().Single();
        Assert.True(item.IsNew);
        recovery.Restore(item);
        Assert.Equal("Udkast", store.LoadSummaries().Single().Name);
        Assert.Empty(recovery.FindPending());

        var saved = Diagram("Gemt");
        recovery.Write(saved);
        // The recovery copy is backdated five minutes and the diagram is then saved normally. The
        // copy is now older than the saved file and is no longer offered.
        File.SetLastWriteTimeUtc(Path.Combine(recovery.Folder, saved.Id + ".hmseq"), DateTime.UtcNow.AddMinutes(-5));
        store.Save(saved);
        Assert.Empty(recovery.FindPending());
    }

    [Fact]
    public async Task UpdateCheckOffersANewerVersionOnce()
    {
        using var folder = new TempFolder();
        // StateOverride is static and sends the stored check state to the temp folder. The
        // listener on a random port builds its reply from the captured version variable on every
        // request, so changing that variable later changes the answer.
        UpdateCheck.StateOverride = folder.File("opdatering.json");
        var port = Random.Shared.Next(20000, 60000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var version = "99.0.0";
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); } catch { return; }
                var body = System.Text.Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","notes":"Nyt"}""");
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });
        var url = $"http://127.0.0.1:{port}/version.json";

        // A forced check returns the newer version and its notes.
        var available = await UpdateCheck.LookAsync(true, url);
        Assert.Equal(new Version(99, 0, 0), available!.Version);
        Assert.Equal("Nyt", available.Notes);

        File.WriteAllText(UpdateCheck.StateOverride, "{}"); // as if the last check were long ago
        // After Skip, an unforced check returns null for that version, while a forced one still
        // offers it.
        UpdateCheck.Skip(available.Version);
        Assert.Null(await UpdateCheck.LookAsync(false, url));
        Assert.NotNull(await UpdateCheck.LookAsync(true, url));

        // When the server reports the running version, nothing is offered even when forced.
        version = StartView.AppVersion;
        Assert.Null(await UpdateCheck.LookAsync(true, url));
        listener.Stop();
    }
}
