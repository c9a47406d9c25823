using System.Globalization;
using System.Windows;

namespace ELTATOR.App.Views;

/// <summary>Имя и лимит нового друга; MainWindow читает их, когда Saved.</summary>
public partial class FriendSetupDialog : Window
{
    public bool Saved { get; private set; }
    public string FriendName { get; private set; } = string.Empty;
    public double LimitGb { get; private set; }

    public FriendSetupDialog() => InitializeComponent();

    private void OnSave(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ErrorText.Text = "Введите имя";
            return;
        }
        // "2,5" and "2.5" both read as 2.5, and a negative value is refused, as in the device limit dialog.
        if (!double.TryParse(LimitBox.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var limit) || limit < 0)
        {
            ErrorText.Text = "Лимит должен быть числом не меньше 0";
            return;
        }
        FriendName = name;
        LimitGb = limit;
        Saved = true;
        Close();
    }
}
