/*
 * Fills the help window from HelpContent.Topics; choosing a topic in the list, including the one
 * the constructor preselects, redraws the right pane through OnTopicChanged.
 */
using System.Linq;
using System.Windows.Controls;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class HelpDialog : ChromelessWindow
{
    public HelpDialog(string? startTopic = null)
    {
        InitializeComponent();

        TopicList.ItemsSource = HelpContent.Topics;
        VersionText.Text = "Sequence by RalleLix " + StartView.AppVersion;

        var first = HelpContent.Topics.FirstOrDefault(
            candidate => candidate.Title.Equals(startTopic, StringComparison.CurrentCultureIgnoreCase));
        // A null or unmatched startTopic finds no title, so the first topic is shown.
        TopicList.SelectedItem = first ?? HelpContent.Topics[0];
    }

    private void OnTopicChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TopicList.SelectedItem is not HelpTopic topic)
        {
            return;
        }

        TopicTitle.Text = topic.Title;
        TopicIntro.Text = topic.Intro;
        EntryList.ItemsSource = topic.Entries;
        // Reset so a newly chosen topic opens at its top.
        ContentScroller.ScrollToTop();
    }
}
