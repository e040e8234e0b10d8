/*
 * The variable list as a table for the PDF pages: name, kind, address, data type and comment. The
 * export fills Rows with one page's variables.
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
