/*
 * Kinds of audio workstation a project can belong to; None means no known application.
 */
namespace Jalsatro.Applications
{
    public enum AudioProjectType
    {
        None,
        Ableton,
        FlStudio,
        PreSonus,
        Cubase,
        ProTools
    }
}
