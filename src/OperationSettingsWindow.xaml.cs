/*
 * Dialog for choosing how name clashes are handled. The constructor checks the radio button that
 * matches the current choice, and Save reads the buttons back into SelectedDuplicateAction before
 * it closes the dialog with a true result.
 */
using System.Windows;
using FileBasket.Models;

namespace FileBasket;

public partial class OperationSettingsWindow : Window
{
    public OperationSettingsWindow(DuplicateAction duplicateAction)
    {
        InitializeComponent();
        SelectedDuplicateAction = duplicateAction;

        switch (duplicateAction)
        {
            case DuplicateAction.Skip:
                SkipRadio.IsChecked = true;
                break;
            case DuplicateAction.Overwrite:
                OverwriteRadio.IsChecked = true;
                break;
            default:
                RenameRadio.IsChecked = true;
                break;
        }
    }

    public DuplicateAction SelectedDuplicateAction { get; private set; }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Overwrite takes priority over Skip, and Rename is the fallback when neither is checked.
        SelectedDuplicateAction = OverwriteRadio.IsChecked == true
            ? DuplicateAction.Overwrite
            : SkipRadio.IsChecked == true
                ? DuplicateAction.Skip
                : DuplicateAction.Rename;

        DialogResult = true;
    }
}
