/*
 * Six variable kinds, each with its own accent in VariableKindToBrushConverter.
 */
namespace SequenceByRalleLix.Models;

public enum VariableKind
{
    Input,
    Output,
    Timer,
    Marker,
    Analog,
    Constant,
}
