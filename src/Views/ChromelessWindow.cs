/*
 * A window that draws its own title bar: the title, a close button and dragging, from the
 * ChromelessWindow style in App.xaml. The close button and Escape close it without a result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SequenceByRalleLix.Views;

public class ChromelessWindow : Window
{
    public ChromelessWindow()
    {
        SetResourceReference(StyleProperty, typeof(ChromelessWindow));
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_Close") is Button close)
            close.Click += (_, _) => CloseWithoutResult();
        if (GetTemplateChild("PART_TitleBar") is UIElement titleBar)
            titleBar.MouseLeftButtonDown += (_, _) => DragMove();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if (e.Key == Key.Escape && !e.Handled)
        {
            e.Handled = true;
            CloseWithoutResult();
        }
    }

    /// <summary>Lukker uden svar: en modal dialog giver <c>false</c>.</summary>
    protected virtual void CloseWithoutResult()
    {
        try
        {
            DialogResult = false;
        }
        catch (InvalidOperationException)
        {
            // Not shown with ShowDialog: there is no result to give.
            Close();
        }
    }
}
