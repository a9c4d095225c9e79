namespace TransLens.Modules.Main;

/// <summary>
/// Represents a close request message for a view model.
/// </summary>
internal record CloseMessage(object ViewModel);
