/*
 * An empty user control whose markup holds only a blank grid; the constructor just loads that
 * markup.
 */
using System.Windows;
using System.Windows.Controls;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class VariableSheet : UserControl
{
    public VariableSheet()
    {
        InitializeComponent();
    }
}
