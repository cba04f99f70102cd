/*
 * Data with a settable decimal version, a way to get the latest version, and an upgrade step.
 */
namespace Jalsatro
{
    public interface IVersionedData
    {
        decimal Version { get; set; }
        decimal GetLatestVersion();
        void UpgradeData();
    }
}
