/*
 * Services the settings dialog receives from the service provider and that nothing else uses.
 * They are declared here so that PresentationService can resolve them; none is registered yet, so
 * the dialog gets null for each until it needs one.
 */
namespace TransLens.Stores
{
    /// <summary>The targets the app opens by itself.</summary>
    public interface IAutoTargetStore;
}

namespace TransLens.Modules
{
    /// <summary>Checks for a newer version of the app.</summary>
    public interface IUpdateChecker;

    /// <summary>Asks the user for a review.</summary>
    public interface IReviewRequestService;
}
