using System.Collections.Generic;
using SequenceByRalleLix.Common;

namespace SequenceByRalleLix.Views;

/// <summary>
/// One qualified action in a block's editing list.
/// </summary>
public sealed class ItemRow : ObservableObject
{
    private string _value = "";

    /// <summary>The raw line this row carries.</summary>
    public string Value
    {
        get => _value;
        set
        {
            if (!Set(ref _value, value)) return;
            OnPropertyChanged(nameof(Qualifier));
            OnPropertyChanged(nameof(Name));
        }
    }

    /// <summary>The qualifier, or empty for a plain assignment.</summary>
    public string Qualifier
    {
        get => StepAction.QualifierOf(_value);
        set
        {
            var action = StepAction.Parse(_value);
            if (action.Qualifier == value) return;
            Value = StepAction.Line(value, action.Name);
        }
    }

    /// <summary>What it assigns.</summary>
    public string Name
    {
        get => StepAction.NameOf(_value);
        set
        {
            var action = StepAction.Parse(_value);
            if (action.Name == value) return;
            Value = StepAction.Line(action.Qualifier, value ?? "");
        }
    }

    /// <summary>The qualifiers with a meaning, as typed.</summary>
    public static IReadOnlyList<string> Qualifiers => StepAction.Known;
}
