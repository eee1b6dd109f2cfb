/*
 * A modal text prompt. The constructor sets the prompt, the title and the starting text. Save or
 * Enter validates the input and closes with DialogResult true, and Cancel closes with false.
 * Callers read ResultName afterwards.
 */
using System.Windows;
using System.Windows.Input;

namespace FenveVex.App;

// Small modal prompt with a text box, used wherever the user needs to name something.
public partial class NameDialog : Window
{
    public NameDialog(string prompt, string initialValue = "")
    {
        InitializeComponent();
        PromptText.Text = prompt;
        Title = prompt;
        NameBox.Text = initialValue;
        // Focus and select-all wait for Loaded, so the user's typing replaces the initial value.
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            NameBox.SelectAll();
        };
    }

    /// <summary>The name the user typed (trimmed).</summary>
    public string ResultName => NameBox.Text.Trim();

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input counts as empty, so the dialog stays open and shows the error.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ShowError("Please enter a name.");
            return;
        }

        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void OnNameKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) OnSave(sender, e);
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
