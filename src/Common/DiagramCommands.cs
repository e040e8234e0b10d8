using System.Windows.Input;

namespace SequenceByRalleLix.Common;

/// <summary>
/// Commands a diagram block talks to its surface through.
/// </summary>
/// <remarks>
/// Routed commands keep the block ignorant of the model that owns it; the surface
/// handling the command decides what to change.
/// </remarks>
public static class DiagramCommands
{
    /// <summary>Removes an action line.</summary>
    public static readonly RoutedUICommand RemoveAction =
        new("Fjern linje", nameof(RemoveAction), typeof(DiagramCommands));

    /// <summary>Chooses an action's qualifier.</summary>
    public static readonly RoutedUICommand EditAction =
        new("Vælg bogstav", nameof(EditAction), typeof(DiagramCommands));

    /// <summary>
    /// Edits a step's action.
    /// </summary>
    public static readonly RoutedUICommand EditStepAction =
        new("Rediger aktion", nameof(EditStepAction), typeof(DiagramCommands));
}
