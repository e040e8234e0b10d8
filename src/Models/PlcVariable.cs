/*
 * One entry in a diagram's own variable register, observable so editors update as values change.
 * Name and Address also announce DisplayText, and Kind announces KindLabel, because those values
 * are derived. Clone returns a copy that keeps the same Id, while CopyFrom writes every field
 * except Id through the setters, so the usual change events fire.
 */
using System.Text.Json.Serialization;
using SequenceByRalleLix.Common;

namespace SequenceByRalleLix.Models;

/// <summary>Variabel i diagrammets eget navneregister.</summary>
public sealed class PlcVariable : ObservableObject
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    private string _name = "";
    public string Name
    {
        get => _name;
        set { if (Set(ref _name, value)) OnPropertyChanged(nameof(DisplayText)); }
    }

    private VariableKind _kind;
    public VariableKind Kind
    {
        get => _kind;
        set { if (Set(ref _kind, value)) OnPropertyChanged(nameof(KindLabel)); }
    }

    private string _address = "";
    public string Address
    {
        get => _address;
        set { if (Set(ref _address, value)) OnPropertyChanged(nameof(DisplayText)); }
    }

    /// <summary>
    /// New variables default to BOOL.
    /// </summary>
    private string _dataType = "BOOL";
    public string DataType { get => _dataType; set => Set(ref _dataType, value); }

    private string _comment = "";
    public string Comment { get => _comment; set => Set(ref _comment, value); }

    private string _preset = "";
    public string Preset { get => _preset; set => Set(ref _preset, value); }

    [JsonIgnore]
    public string DisplayText => string.IsNullOrWhiteSpace(Address) ? Name : $"{Name}  ({Address})";

    [JsonIgnore]
    public string KindLabel => Kind switch
    {
        VariableKind.Input => "Indgang",
        VariableKind.Output => "Udgang / Coil",
        VariableKind.Timer => "Timer",
        VariableKind.Marker => "Mærke / Flag",
        VariableKind.Analog => "Analog",
        VariableKind.Constant => "Konstant",
        _ => Kind.ToString()
    };

    public PlcVariable Clone() => new()
    {
        Id = Id,
        Name = Name,
        Kind = Kind,
        Address = Address,
        DataType = DataType,
        Comment = Comment,
        Preset = Preset
    };

    /// <summary>
    /// Id is left unchanged, so the target keeps its identity.
    /// </summary>
    public void CopyFrom(PlcVariable other)
    {
        Name = other.Name;
        Kind = other.Kind;
        Address = other.Address;
        DataType = other.DataType;
        Comment = other.Comment;
        Preset = other.Preset;
    }
}
