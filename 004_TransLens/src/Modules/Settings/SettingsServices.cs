/*
 * Services the settings dialog is handed and does not call: the update check, the review request
 * and the store of targets opened automatically. They stay bare until a caller needs a member.
 */
namespace TransLens.Modules.Settings;

/// <summary>Checks for a newer version of the app.</summary>
public interface IUpdateChecker;

/// <summary>Asks the user for a review.</summary>
public interface IReviewRequestService;

/// <summary>The targets whose translation window opens automatically.</summary>
public interface IAutoTargetStore;
