/*
 * Defines six fixed-value project tracking states; None, zero, is the default value.
 */
namespace Jalsatro.WinClient.Business
{
    public enum ProjectTrackingState
    {
        None = 0,
        JalsatroNew = 1,
        JalsatroExisting = 2,
        JalsatroDeleted = 3,
        ExternalNew = 4,
        ExternalExisting = 5
    }
}
