/*
 * A Wpf.Ui window with a Mica backdrop that follows the system theme and uses the current UI
 * culture's language tag. Its RootContentDialog serves as the host for the injected content dialog
 * service.
 */
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TransLens.Modules.Validate;

public partial class ValidateDialog : Window
{
    private readonly IContentDialogService contentDialogService;

    public ValidateDialog(IContentDialogService contentDialogService)
    {
        SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        InitializeComponent();
        this.contentDialogService = contentDialogService;
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag);
        // RootContentDialog exists only after InitializeComponent, so the host is registered last.
        contentDialogService.SetDialogHost(RootContentDialog);
    }
}
