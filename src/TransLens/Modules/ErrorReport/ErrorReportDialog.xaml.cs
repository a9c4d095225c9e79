/*
 * Hosts the error report window with a themed Mica backdrop and a UI language taken from the
 * current culture.
 */
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TransLens.Modules.ErrorReport
{
    /// <summary>
    /// Error report dialog.
    /// </summary>
    public partial class ErrorReportDialog : FluentWindow
    {
        public ErrorReportDialog(IContentDialogService contentDialogService)
        {
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);

            InitializeComponent();
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag);

            // Content dialogs shown through the injected service appear inside this window's
            // RootContentDialog.
            contentDialogService.SetDialogHost(RootContentDialog);
        }
    }
}
