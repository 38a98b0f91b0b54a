/*
 * Outcome of a recipe run; Success is the first member and so the zero value.
 */
namespace Maps.Avizo2D.Plugin.RecipeProcessing
{
    public enum RecipeProcessingStatusType
    {
        Success,
        DirectoryNotFound,
        NoResultImage,
        CommunicationFail,
        UnavailableFeature,
        UnknownError
    }
}
