/*
 * Edits one control-program variable in a modal dialog and puts a new PlcVariable in Result only
 * when the input passes its checks. The constructor fills the kind dropdown and, when editing,
 * loads the stored values. Each kind change refreshes the data type suggestions, shows the preset
 * field only for timers and swaps the address prefix. Name and address are checked for clashes
 * against the variables passed in, leaving out the one being edited. An edited variable keeps its
 * Id, so the caller can match the result to the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Views;

public partial class VariableDialog : ChromelessWindow
{
    /// <summary>
    /// Pairs each kind with the text shown for it in the dropdown.
    /// </summary>
    private sealed record KindOption(VariableKind Kind, string Label)
    {
        /// <summary>
        /// The kind box sets no display path, so WPF shows each item through ToString, which gives
        /// the label instead of the record's generated text.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Array order is the dropdown order; index 0, Input, is what a new variable starts with.
    /// </summary>
    private static readonly KindOption[] Kinds =
    {
        new(VariableKind.Input, "Indgang (Input)"),
        new(VariableKind.Output, "Udgang / Coil (Output)"),
        new(VariableKind.Timer, "Timer"),
        new(VariableKind.Marker, "Mærke / Flag (Merker)"),
        new(VariableKind.Analog, "Analog værdi"),
        new(VariableKind.Constant, "Konstant"),
    };

    // Data types that make sense for each kind — just suggestions in the box,
    // the user may type anything.
    private static readonly Dictionary<VariableKind, string[]> DataTypeSuggestions = new()
    {
        [VariableKind.Input] = new[] { "BOOL" },
        [VariableKind.Output] = new[] { "BOOL" },
        [VariableKind.Timer] = new[] { "IEC_TIMER", "TON", "TOF", "TP" },
        [VariableKind.Marker] = new[] { "BOOL" },
        [VariableKind.Analog] = new[] { "INT", "DINT", "REAL", "WORD" },
        [VariableKind.Constant] = new[] { "INT", "REAL", "TIME", "BOOL" },
    };

    // Suggested address starting point per kind. Only inserted when the box is
    // empty or still holds one of the starting points — never over something
    // the user has begun to type.
    private static readonly Dictionary<VariableKind, string> AddressPrefixes = new()
    {
        [VariableKind.Input] = "%I",
        [VariableKind.Output] = "%Q",
        [VariableKind.Marker] = "%M",
    };

    /// <summary>
    /// Holds every supplied variable except the one being edited, so an unchanged name or address
    /// never clashes with itself.
    /// </summary>
    private readonly IReadOnlyList<PlcVariable> _others;
    private readonly PlcVariable? _original;

    /// <summary>
    /// Stays null on cancel or failed checks; it is set just before DialogResult closes the dialog.
    /// </summary>
    public PlcVariable? Result { get; private set; }

    public VariableDialog(PlcVariable? existing = null, IEnumerable<PlcVariable>? all = null)
    {
        // Must run first, because it creates the named controls used below.
        InitializeComponent();
        _original = existing;
        _others = (all ?? Enumerable.Empty<PlcVariable>())
                  .Where(variable => existing == null || variable.Id != existing.Id)
                  .ToList();

        KindBox.ItemsSource = Kinds;

        if (existing == null)
        {
            KindBox.SelectedIndex = 0;   // fires OnKindChanged → fills type + address
        }
        else
        {
            Title = "Redigér variabel";
            HeaderText.Text = "Redigér variabel";
            OkButton.Content = "Gem ændringer";

            // Selecting the kind fires OnKindChanged, which writes a suggested data type and
            // perhaps a prefix. The stored values assigned after this overwrite those defaults, so
            // this line must stay before them.
            KindBox.SelectedItem = Kinds.First(k => k.Kind == existing.Kind);
            NameBox.Text = existing.Name;
            AddressBox.Text = existing.Address;
            // An old variable might have none yet; give it one now.
            if (AddressBox.Text.Trim() is { Length: 0 })
                SuggestAddress(existing.Kind);
            DataTypeBox.Text = existing.DataType;
            CommentBox.Text = existing.Comment;
            PresetBox.Text = existing.Preset;
        }

        // Focus waits until the window has loaded; SelectAll lets typing replace an existing name
        // at once.
        Loaded += delegate
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    private void OnKindChanged(object sender, SelectionChangedEventArgs e)
    {
        if (KindBox.SelectedItem is not KindOption option)
            return;

        // The lookup is indexed directly, so every kind in Kinds needs an entry in the suggestions
        // table.
        var suggestions = DataTypeSuggestions[option.Kind];

        // Remember what the user wrote themselves, then offer the new fitting
        // suggestions in the dropdown while keeping their typed value.
        var typed = DataTypeBox.Text;
        DataTypeBox.ItemsSource = suggestions;
        // The typed text is kept only if it is one of the new kind's suggestions, compared
        // ignoring case. For example, "ton" survives a switch to Timer, while "TON" becomes "INT"
        // on a switch to Analog.
        DataTypeBox.Text = suggestions.Contains(typed, StringComparer.OrdinalIgnoreCase)
            ? typed
            : suggestions[0];

        PresetPanel.Visibility = option.Kind == VariableKind.Timer
            ? Visibility.Visible : Visibility.Collapsed;

        SuggestAddress(option.Kind);
    }

    // Fill in or swap the address prefix when empty or only one of the
    // suggestions; otherwise leave whatever the user wrote alone.
    private void SuggestAddress(VariableKind kind)
    {
        var current = AddressBox.Text.Trim();
        // For example, "%I" becomes "%Q" on a switch to Output and is cleared on a switch to
        // Timer, which has no prefix; "%I0.1" is left as it is.
        if (current.Length > 0 && !AddressPrefixes.ContainsValue(current))
            return;

        AddressBox.Text = AddressPrefixes.GetValueOrDefault(kind, "");
        // Puts the caret at the end so typing continues after the prefix.
        AddressBox.CaretIndex = AddressBox.Text.Length;
    }

    // When the box only holds a prefix, focus should put the caret at the end
    // after the prefix — so you can go straight on with the number — not
    // select the whole prefix for overwriting.
    private void OnAddressFocus(object sender, RoutedEventArgs e)
    {
        if (!AddressPrefixes.ContainsValue(AddressBox.Text.Trim()))
            return;
        AddressBox.CaretIndex = AddressBox.Text.Length;
        // Clears any selection the focus change made.
        AddressBox.SelectionLength = 0;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            MessageDialog.Inform(this, "Variabel", "Variablen mangler et navn",
                "Skriv det symbolske navn variablen har i dit PLC-program, fx S1_Start eller Motor_Hoej.");
            NameBox.Focus();
            return;
        }

        // Names are compared through StepNames.Same against the other variables only; the message
        // quotes the existing variable's spelling.
        var clash = _others.FirstOrDefault(other => StepNames.Same(other.Name, name));
        if (clash != null)
        {
            MessageDialog.Inform(this, "Variabel", $"Der er allerede en variabel der hedder “{clash.Name}”",
                "To variabler med samme navn kan ikke skelnes fra hinanden i betingelser og i den kode programmet skriver. Giv den et andet navn.");
            NameBox.Focus();
            NameBox.SelectAll();
            return;
        }

        // Don't hand a bare prefix over — leave the address blank for the user
        // to fill in later.
        var address = AddressBox.Text.Trim();
        // For example, "%M" is saved as "". Blank addresses skip the duplicate check below, so any
        // number of variables may have no address.
        if (AddressPrefixes.ContainsValue(address))
            address = "";

        if (address.Length > 0)
        {
            var taken = _others.FirstOrDefault(other => StepNames.Same(other.Address, address));
            if (taken != null)
            {
                MessageDialog.Inform(this, "Variabel", $"Adressen {address} bruges allerede af “{taken.Name}”",
                    "To variabler på samme adresse er næsten altid en tastefejl — og de vil følges ad i PLC'en, uanset hvad de hedder. Ret adressen, eller ryd den på den ene af dem.");
                AddressBox.Focus();
                AddressBox.SelectAll();
                return;
            }
        }

        // Edits keep their original Id, while new variables get a fresh GUID written as 32 hex
        // digits without hyphens. Preset is stored for every kind, including any text left in the
        // hidden timer field.
        Result = new PlcVariable
        {
            Id = _original?.Id ?? Guid.NewGuid().ToString("N"),
            Name = name,
            Kind = ((KindOption)KindBox.SelectedItem).Kind,
            Address = address,
            DataType = DataTypeBox.Text.Trim(),
            Comment = CommentBox.Text.Trim(),
            Preset = PresetBox.Text.Trim(),
        };
        // Setting DialogResult to true closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
