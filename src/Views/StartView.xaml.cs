/*
 * The start screen: the folder tree on the left, the diagrams of the active folder as cards, and the
 * ways into the editor (open a card, a new diagram, a file). Cards are duplicated, deleted, starred
 * and dragged into folders here; folders are created, renamed, moved and deleted. At the first start
 * of a run it offers the recovery copies and tells of a newer version. The view is built again each
 * time the editor closes, so the active folder, the open folders and the start prompts are static.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class StartView : UserControl
{
    public const string AppVersion = "1.0.0";

    /// <summary>
    /// Null stands for the root entry "Oversigt"; any other value is a folder's relative path.
    /// </summary>
    private static string? _activeFolder;
    /// <summary>
    /// Relative paths of the folders shown opened in the tree, compared without case.
    /// </summary>
    private static readonly HashSet<string> Expanded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards OnLoaded so the recovery and update prompts run only for the first load that gets
    /// past the licence check.
    /// </summary>
    private static bool _startPromptsShown;

    private readonly DiagramStore _store;
    private LicenseState? _license;
    private UpdateCheck.Available? _update;
    private List<DiagramSummary> _cards = [];
    private Point _dragStart;
    /// <summary>
    /// True while RefreshFolders rebinds the list, so the SelectionChanged raised by that rebinding
    /// does not start another Refresh.
    /// </summary>
    private bool _refreshingFolders;

    public event Action<SequenceDiagram>? OpenRequested;
    public event Action<LicenseState>? LicenseChanged;

    public StartView(DiagramStore store)
    {
        InitializeComponent();
        _store = store;
        VersionText.Text = "Sequence by RalleLix " + AppVersion;
        // A remembered folder may no longer exist, and falling back to null shows the root
        // instead.
        if (_activeFolder != null && !_store.FolderExists(_activeFolder)) _activeFolder = null;
        Refresh();
    }

    /// <summary>Viser licensen nederst; et klik åbner licensdialogen.</summary>
    public void ShowLicense(LicenseState state)
    {
        _license = state;
        LicenseText.Text = state.ShortLabel;
    }

    private Window? Owner => Window.GetWindow(this);

    // --- Ved start: gendannelse og opdatering, én gang pr. kørsel ---------------------------------

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A licence refused at start closes the program: the recovery copies wait for the next start.
        if (_startPromptsShown || Owner is MainWindow { License.IsUsable: false }) return;
        // Set before any dialog or await, so a load that happens meanwhile does not show the
        // prompts a second time.
        _startPromptsShown = true;

        var recovery = new RecoveryStore(_store);
        var pending = recovery.FindPending();
        if (pending.Count > 0)
        {
            var dialog = new RecoveryDialog(pending) { Owner = Owner };
            dialog.ShowDialog();
            // The dialog gives one answer for all copies: every pending item is either restored or
            // discarded.
            foreach (var item in pending)
            {
                if (dialog.ShouldRestore) recovery.Restore(item);
                else recovery.Discard(item);
            }
            // Refreshed so restored diagrams appear as cards.
            Refresh();
        }

        // A null result means there is nothing to offer, and the banner stays hidden.
        _update = await UpdateCheck.LookAsync();
        if (_update is null) return;
        UpdateText.Text = $"Version {_update.Version} er klar. ";
        UpdateNotes.Text = _update.Notes ?? "";
        UpdateLink.NavigateUri = new Uri(_update.Url);
        UpdateBanner.Visibility = Visibility.Visible;
    }

    private void OnUpdateLink(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the address with the default handler instead of
        // treating it as a program to run.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    private void OnSkipUpdateClick(object sender, RoutedEventArgs e)
    {
        // Only skipping passes the version to UpdateCheck; OnCloseUpdateClick just hides the
        // banner in this view.
        if (_update != null) UpdateCheck.Skip(_update.Version);
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private void OnCloseUpdateClick(object sender, RoutedEventArgs e) => UpdateBanner.Visibility = Visibility.Collapsed;

    // --- Mapper og kort ------------------------------------------------------------------------

    private void Refresh()
    {
        RefreshFolders();
        RefreshCards();
    }

    /// <summary>DiagramFolder melder ikke ændringer, så rækkerne bygges forfra.</summary>
    private void RefreshFolders()
    {
        var rows = new List<DiagramFolder>
        {
            new()
            {
                // The root row is made here rather than loaded. It counts only diagram files lying
                // directly in the root folder, since EnumerateFiles does not search subfolders,
                // and it is active when no folder is chosen.
                Name = "Oversigt", RelativePath = "Oversigt", Path = _store.RootFolder,
                DiagramCount = Directory.EnumerateFiles(_store.RootFolder, "*" + DiagramStore.FileExtension).Count(),
                IsActive = _activeFolder == null,
            },
        };
        // Top-level folders start at depth 1 below the root row.
        AddLevel(rows, null, 1);

        _refreshingFolders = true;
        FolderList.ItemsSource = rows;
        // The active row is selected so the tree highlights the current folder; if no row matches,
        // nothing is selected.
        FolderList.SelectedItem = rows.FirstOrDefault(row => row.IsActive);
        _refreshingFolders = false;
    }

    /// <summary>
    /// Walks the tree depth first and adds a folder's children right after it only when that folder
    /// is expanded, so the flat list reads as an indented tree. Example: an expanded A with child B
    /// gives A at depth 1, then B at depth 2, then the next top-level folder.
    /// </summary>
    private void AddLevel(List<DiagramFolder> rows, string? parent, int depth)
    {
        foreach (var folder in _store.LoadFolders(parent))
        {
            folder.Depth = depth;
            folder.IsExpanded = Expanded.Contains(folder.RelativePath);
            folder.IsActive = string.Equals(folder.RelativePath, _activeFolder, StringComparison.OrdinalIgnoreCase);
            rows.Add(folder);
            if (folder.IsExpanded) AddLevel(rows, folder.RelativePath, depth + 1);
        }
    }

    private void RefreshCards()
    {
        // Handlers are taken off the old cards before they are replaced, so discarded cards no
        // longer drive the selection bar.
        foreach (var card in _cards) card.PropertyChanged -= OnCardChanged;
        _cards = [.. _store.LoadSummaries(_activeFolder)];
        foreach (var card in _cards) card.PropertyChanged += OnCardChanged;
        CardList.ItemsSource = _cards;
        // The bar is updated from the new cards at once, since freshly loaded cards may carry no
        // selection.
        UpdateSelectionBar();
    }

    /// <summary>The folder a row stands for: null for the root entry.</summary>
    private string? FolderOf(DiagramFolder row) => row.Path == _store.RootFolder ? null : row.RelativePath;

    private void OnFolderSelected(object sender, SelectionChangedEventArgs e)
    {
        if (_refreshingFolders || FolderList.SelectedItem is not DiagramFolder row) return;
        // Picking the root row stores null; picking any other row stores its relative path.
        _activeFolder = FolderOf(row);
        Refresh();
    }

    private void OnArrowClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DiagramFolder row) return;
        // Remove returns false when the folder was closed, and it is then added, so one click
        // toggles it.
        if (!Expanded.Remove(row.RelativePath)) Expanded.Add(row.RelativePath);
        // Handled so the click on the arrow stops routing here.
        e.Handled = true;
        // Only the tree is rebuilt, because the cards do not depend on which folders are open.
        RefreshFolders();
    }

    private void OnNewFolderClick(object sender, RoutedEventArgs e) => CreateFolderIn(_activeFolder);

    private void OnNewSubfolderClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is DiagramFolder row) CreateFolderIn(FolderOf(row));
    }

    private void CreateFolderIn(string? parent)
    {
        var prompt = new TextPromptDialog("Ny mappe", "Hvad skal mappen hedde?", "") { Owner = Owner };
        // The check uses the full path under the parent, so the same name may still exist in
        // another folder.
        prompt.Validate = name => _store.FolderExists(DiagramStore.Join(parent, name))
            ? "Der findes allerede en mappe med det navn." : null;
        if (prompt.ShowDialog() != true) return;

        _store.CreateFolder(DiagramStore.Join(parent, prompt.Value));
        // The parent is opened so the new folder shows in the tree.
        if (parent != null) Expanded.Add(parent);
        Refresh();
    }

    private void OnRenameFolderClick(object sender, RoutedEventArgs e)
    {
        // FolderOf gives null for the root row, so the root cannot be renamed.
        if ((sender as FrameworkElement)?.DataContext is not DiagramFolder row || FolderOf(row) is not { } folder) return;
        var parent = DiagramStore.ParentOf(folder);
        var prompt = new TextPromptDialog("Omdøb mappe", "Hvad skal mappen hedde?", "", row.Name, "Omdøb") { Owner = Owner };
        // A name that differs from the current one only in case passes even though that folder
        // exists, so a rename may change capitalisation alone.
        prompt.Validate = name => !string.Equals(name, row.Name, StringComparison.OrdinalIgnoreCase)
            && _store.FolderExists(DiagramStore.Join(parent, name)) ? "Der findes allerede en mappe med det navn." : null;
        if (prompt.ShowDialog() != true) return;

        // RenameFolder returns the folder's new path, and FollowActive moves _activeFolder along
        // with it.
        FollowActive(folder, _store.RenameFolder(folder, prompt.Value));
        Refresh();
    }

    /// <summary>The active folder goes along when it, or a folder above it, is renamed or moved.</summary>
    private static void FollowActive(string folder, string movedTo)
    {
        // The part of the active path after the old folder path is kept and appended to movedTo.
        // Example: if the active path is the folder's path followed by a rest, the result is
        // movedTo followed by that same rest, and exactly movedTo when the folder itself was
        // active.
        if (_activeFolder != null && DiagramStore.IsInside(_activeFolder, folder))
            _activeFolder = movedTo + _activeFolder[folder.Length..];
    }

    private void OnDeleteFolderClick(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DiagramFolder row || FolderOf(row) is not { } folder) return;
        if (!MessageDialog.Confirm(Owner, "Slet mappe", $"Slet mappen “{row.Name}”?",
                "Diagrammerne i mappen flyttes tilbage til mappen over — de slettes aldrig.", "Slet", destructive: true))
            return;

        _store.DeleteFolder(folder);
        // When the deleted folder is active or holds the active one, the view moves to the deleted
        // folder's parent.
        if (_activeFolder != null && DiagramStore.IsInside(_activeFolder, folder))
            _activeFolder = DiagramStore.ParentOf(folder);
        Refresh();
    }

    // --- Træk kort og mapper ind i en mappe --------------------------------------------------------

    private void OnCardMouseMove(object sender, MouseEventArgs e) => StartDrag(sender, e);

    private void OnFolderMouseMove(object sender, MouseEventArgs e)
    {
        // Only real folders can be dragged, because the root row gives null from FolderOf.
        if ((sender as FrameworkElement)?.DataContext is DiagramFolder row && FolderOf(row) != null)
            StartDrag(sender, e);
    }

    /// <summary>
    /// Any move without the left button pressed records a new drag origin. With the button down, a
    /// drag starts only once the pointer passes the system's minimum drag distance on either axis,
    /// and it carries the row's data item.
    /// </summary>
    private void StartDrag(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(this);
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            _dragStart = position;
            return;
        }
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;
        // DoDragDrop runs until the drop or cancel ends.
        if (sender is FrameworkElement { DataContext: { } item } element)
            DragDrop.DoDragDrop(element, item, DragDropEffects.Move);
    }

    private void OnFolderDragOver(object sender, DragEventArgs e)
    {
        // Only cards and folders can be dropped here; other data shows the no-drop effect.
        e.Effects = e.Data.GetDataPresent(typeof(DiagramSummary)) || e.Data.GetDataPresent(typeof(DiagramFolder))
            ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnFolderDrop(object sender, DragEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not DiagramFolder target) return;
        // A drop on the root row moves the item into the root, given as null.
        var into = FolderOf(target);
        // A card is moved by its summary, while a folder is moved by path and the active folder
        // follows it. Any other data returns before the event is handled, and nothing is
        // refreshed.
        if (e.Data.GetData(typeof(DiagramSummary)) is DiagramSummary summary)
            _store.MoveToFolder(summary, into);
        else if (e.Data.GetData(typeof(DiagramFolder)) is DiagramFolder dragged && FolderOf(dragged) is { } folder)
            FollowActive(folder, _store.MoveFolder(folder, into));
        else return;
        e.Handled = true;
        Refresh();
    }

    // --- Kortene -------------------------------------------------------------------------------

    private static DiagramSummary? CardOf(object sender) => (sender as FrameworkElement)?.DataContext as DiagramSummary;

    private void OnCardClick(object sender, MouseButtonEventArgs e)
    {
        if (CardOf(sender) is not { } summary) return;
        // Ctrl-click toggles the card's selection instead of opening it.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            summary.IsSelected = !summary.IsSelected;
            return;
        }

        SequenceDiagram diagram;
        // A load that fails shows its message, and the start view stays.
        try
        {
            diagram = _store.Load(summary.FilePath);
        }
        catch (Exception error)
        {
            MessageDialog.Inform(Owner, "Åbn diagram", "Diagrammet kunne ikke åbnes", error.Message, DialogSeverity.Danger);
            return;
        }
        OpenRequested?.Invoke(diagram);
    }

    private void OnCardSelectionClick(object sender, RoutedEventArgs e) => UpdateSelectionBar();

    private void OnCardChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Listening on each card catches IsSelected changes from any source, including Ctrl-click
        // and select all.
        if (e.PropertyName == nameof(DiagramSummary.IsSelected)) UpdateSelectionBar();
    }

    private void UpdateSelectionBar()
    {
        var count = _cards.Count(card => card.IsSelected);
        // Singular and plural wording: exactly 1 gives "diagram", any other count gives
        // "diagrammer".
        SelectionText.Text = count == 1 ? "1 diagram valgt" : $"{count} diagrammer valgt";
        SelectionBar.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnFavouriteClick(object sender, RoutedEventArgs e)
    {
        // The card's IsFavourite value, as it stands when the click arrives, is stored under the
        // diagram's id.
        if (CardOf(sender) is { } summary) _store.Favourites.Set(summary.Id, summary.IsFavourite);
    }

    private void OnDuplicateClick(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is not { } summary) return;
        _store.Duplicate(summary);
        // Refreshed so the copy appears among the cards.
        Refresh();
    }

    private void OnDeleteCardClick(object sender, RoutedEventArgs e)
    {
        if (CardOf(sender) is { } summary) Delete([summary]);
    }

    /// <summary>
    /// The selected cards are copied to a list first, because Delete refreshes and replaces _cards.
    /// </summary>
    private void OnDeleteSelectedClick(object sender, RoutedEventArgs e) =>
        Delete(_cards.Where(card => card.IsSelected).ToList());

    private void Delete(List<DiagramSummary> summaries)
    {
        // An empty list does nothing and asks no question.
        if (summaries.Count == 0) return;
        var headline = summaries.Count == 1 ? $"Slet “{summaries[0].Name}”?" : $"Slet {summaries.Count} diagrammer?";
        if (!MessageDialog.Confirm(Owner, "Slet", headline, "Det kan ikke fortrydes.", "Slet", destructive: true))
            return;
        foreach (var summary in summaries) _store.Delete(summary);
        Refresh();
    }

    private void OnSelectAllClick(object sender, RoutedEventArgs e)
    {
        foreach (var card in _cards) card.IsSelected = true;
    }

    private void OnClearSelectionClick(object sender, RoutedEventArgs e)
    {
        foreach (var card in _cards) card.IsSelected = false;
    }

    // --- Nyt og åbn ----------------------------------------------------------------------------

    private void OnNewDiagramClick(object sender, RoutedEventArgs e)
    {
        var dialog = new NewDiagramDialog { Owner = Owner };
        if (dialog.ShowDialog() != true || dialog.Result is not { } diagram) return;
        // The new diagram is saved into the active folder before the editor opens.
        _store.Save(diagram, _store.PathIn(diagram, _activeFolder));
        OpenRequested?.Invoke(diagram);
    }

    private void OnOpenFileClick(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Åbn sekvensdiagram",
            Filter = $"Sekvensdiagram (*{DiagramStore.FileExtension})|*{DiagramStore.FileExtension}",
        };
        if (dialog.ShowDialog(Owner) != true) return;
        try
        {
            // Load errors are shown in a dialog instead of leaving the click handler.
            OpenRequested?.Invoke(_store.Load(dialog.FileName));
        }
        catch (Exception error)
        {
            MessageDialog.Inform(Owner, "Åbn fra fil", "Filen kunne ikke åbnes", error.Message, DialogSeverity.Danger);
        }
    }

    // --- Licens --------------------------------------------------------------------------------

    private void OnLicenseClick(object sender, MouseButtonEventArgs e)
    {
        // Until ShowLicense has run there is no licence to open the dialog with.
        if (_license is null) return;
        var licenses = new LicenseManager();
        var dialog = new LicenseDialog(licenses, _license) { Owner = Owner };
        dialog.ShowDialog();
        // A refusal in the licence dialog shuts down the whole application.
        if (!dialog.MayContinue)
        {
            Application.Current.Shutdown();
            return;
        }
        // The state is evaluated again by a new LicenseManager, then passed to the host and shown
        // at the bottom of the view.
        var state = licenses.Evaluate();
        LicenseChanged?.Invoke(state);
        ShowLicense(state);
    }
}
