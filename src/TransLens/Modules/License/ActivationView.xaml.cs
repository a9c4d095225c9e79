/*
 * Code-behind for the activation window. It applies the system theme with a Mica backdrop, lets
 * shell events close the window through Exit, and makes Enter run the current seat command.
 */
using System.Windows.Input;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TransLens.Modules.License;

public partial class ActivationView
{
    public ActivationView()
    {
        SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        InitializeComponent();
    }

    /// <summary>
    /// Closes the window the same way the [Exit] button does — with a false result. Assigned to
    /// OS shell events (log off and so on): those don't close the window themselves, so without
    /// this the app would survive past the moment the event's deadline forces it to die.
    /// </summary>
    public void RequestExit() => (DataContext as ActivationViewModel)?.ExitCommand.Execute(null);

    private void KeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not ActivationViewModel viewModel)
            return;

        // Once a seats-full result has enabled transfer, Enter transfers instead of activating.
        var target = viewModel.CanTransfer
            ? (ICommand)viewModel.TransferCommand
            : viewModel.ActivateCommand;
        if (target.CanExecute(null))
            target.Execute(null);
        // Enter is consumed even when the command is disabled.
        e.Handled = true;
    }
}
