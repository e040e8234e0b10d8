/*
 * Holds the diagram's default look (step fill and stroke colour strings, font family, font size
 * and corner radius) as observable properties, with copy, clone and reset helpers that all go
 * through the same setters.
 */
using SequenceByRalleLix.Common;

namespace SequenceByRalleLix.Models;

/// <summary>
/// Diagrammets standardforklædning — farver, skrift og hjørneradius.
/// </summary>
public sealed class DiagramAppearance : ObservableObject
{
    public const string DefaultStepFill = "#DDE3F5";
    public const string DefaultStepStroke = "#2B3A67";
    public const string DefaultFontFamily = "Bahnschrift";
    public const double DefaultFontSize = 12;
    public const double DefaultCornerRadius = 0;

    private string _stepFill = DefaultStepFill;
    private string _stepStroke = DefaultStepStroke;
    private string _fontFamily = DefaultFontFamily;
    private double _fontSize = DefaultFontSize;

    public string StepFill { get => _stepFill; set => Set(ref _stepFill, value); }
    public string StepStroke { get => _stepStroke; set => Set(ref _stepStroke, value); }
    public string FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }
    /// <summary>
    /// Font size is clamped to 8–20, so setting 30 stores 20 and setting 4 stores 8.
    /// </summary>
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, Math.Clamp(value, 8, 20)); }
    private double _cornerRadius;
    /// <summary>
    /// The field's default of 0 matches DefaultCornerRadius, and values are clamped to 0–16.
    /// </summary>
    public double CornerRadius { get => _cornerRadius; set => Set(ref _cornerRadius, Math.Clamp(value, 0, 16)); }

    public DiagramAppearance Clone() => new()
    {
        StepFill = StepFill,
        StepStroke = StepStroke,
        FontFamily = FontFamily,
        FontSize = FontSize,
        CornerRadius = CornerRadius,
    };

    /// <summary>
    /// Assigns through the setters rather than the fields, so the clamps and Set apply to each
    /// value.
    /// </summary>
    public void CopyFrom(DiagramAppearance other)
    {
        StepFill = other.StepFill;
        StepStroke = other.StepStroke;
        FontFamily = other.FontFamily;
        FontSize = other.FontSize;
        CornerRadius = other.CornerRadius;
    }

    /// <summary>
    /// A fresh instance carries the field defaults, so copying from it restores them.
    /// </summary>
    public void ResetToDefaults() => CopyFrom(new DiagramAppearance());
}
