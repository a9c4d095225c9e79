/*
 * Hosts the environment check window, themed and localised like the other dialogs.
 */
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TransLens.Modules.EnvCheck
{
    /// <summary>
    /// Host window for environment diagnostics.
    /// </summary>
    public partial class EnvCheckDialog : FluentWindow
    {
        public EnvCheckDialog()
        {
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica, true);

            InitializeComponent();
            Language = System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentUICulture.IetfLanguageTag);
            // The check runs as soon as the window is shown.
            Loaded += (_, _) => (DataContext as EnvCheckViewModel)?.RunCommand.Execute(null);
        }

        /// <summary>
        /// When the window closes, a bound view model that implements IDisposable is disposed
        /// before the base handler runs, so its resources do not outlive the window.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            if (DataContext is IDisposable disposable)
            {
                disposable.Dispose();
            }

            base.OnClosed(e);
        }
    }
}
