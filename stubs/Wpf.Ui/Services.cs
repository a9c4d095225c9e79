/*
 * Stand-in for WPF-UI's dialog and snackbar services (the library is not served here).
 */
using System.Windows.Controls;

namespace Wpf.Ui;

/// <summary>Shows content dialogs inside a host that a window hands in.</summary>
public interface IContentDialogService
{
    void SetDialogHost(ContentPresenter contentPresenter);
}

/// <summary>Keeps the host content dialogs are shown in.</summary>
public class ContentDialogService : IContentDialogService
{
    private ContentPresenter? host;

    public void SetDialogHost(ContentPresenter contentPresenter) => host = contentPresenter;
}

/// <summary>Shows short notices at the bottom of a window.</summary>
public interface ISnackbarService;

/// <summary>Shows short notices at the bottom of a window.</summary>
public class SnackbarService : ISnackbarService;
