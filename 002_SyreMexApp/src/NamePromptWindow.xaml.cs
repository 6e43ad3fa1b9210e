/*
 * Modal dialog that asks for a name. It shows the given heading, description and starting value.
 * On save it stores the trimmed text in ResultName and closes with DialogResult true, so callers
 * read ResultName only after a true result.
 */
using System.Windows;
using SyreMex.App.Services;

namespace SyreMex.App;

public partial class NamePromptWindow : Window
{
    public string ResultName { get; private set; } = string.Empty;

    public NamePromptWindow(string heading, string description, string initialValue = "")
    {
        InitializeComponent();
        HeadingText.Text = heading;
        DescriptionText.Text = description;
        NameTextBox.Text = initialValue;
        // On load the text box takes focus with all its text selected, so typing replaces the
        // initial value.
        Loaded += (_, _) =>
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        var value = NameTextBox.Text.Trim();
        // Input made only of whitespace trims to empty and is rejected with a message, and the
        // dialog stays open.
        if (string.IsNullOrWhiteSpace(value))
        {
            MessageBox.Show(this, "Escribe un nombre para continuar.", "Nombre requerido", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        ResultName = value;
        SaveFeedback.Show(this, "Nombre guardado");
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
