/*
 * A modal one-line prompt owned by the main window that returns the text on OK and null otherwise.
 */
using System.Windows;

namespace ELTATOR.App;

/// <summary>Окно ввода одной строки.</summary>
public partial class InputDialog : Window
{
    private InputDialog() => InitializeComponent();

    /// <summary>The entered text, or null when cancelled.</summary>
    public static string? Show(string prompt, string title, string value)
    {
        var dialog = new InputDialog { Title = title, Owner = Application.Current.MainWindow };
        dialog.PromptText.Text = prompt;
        dialog.ValueBox.Text = value;
        // The preset value is selected, so typing replaces it.
        dialog.ValueBox.SelectAll();
        return dialog.ShowDialog() == true ? dialog.ValueBox.Text : null;
    }

    /// <summary>
    /// Setting DialogResult closes the dialog and makes ShowDialog return true.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e) => DialogResult = true;
}
