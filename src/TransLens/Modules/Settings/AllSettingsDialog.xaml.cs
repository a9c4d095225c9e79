/*
 * The settings dialog's window: a theme-following window in the current UI language; its content
 * binds to AllSettingsViewModel.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TransLens.Modules.Settings;

/// <summary>The window of <see cref="AllSettingsViewModel"/>.</summary>
public partial class AllSettingsDialog : Window
{
    /// <summary>Builds the window.</summary>
    public AllSettingsDialog()
    {
        SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);
        InitializeComponent();
        Language = XmlLanguage.GetLanguage(CultureInfo.CurrentUICulture.IetfLanguageTag);
    }
}
