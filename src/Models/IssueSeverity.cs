/*
 * Three severities; SeverityToBrushConverter colours anything but Error or Warning as Hint.
 */
namespace SequenceByRalleLix.Models;

public enum IssueSeverity
{
    Error,
    Warning,
    Hint,
}
