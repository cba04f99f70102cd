/*
 * Direction of a transfer; None means neither upload nor download.
 */
namespace Jalsatro.Commands
{
    public enum TransferDirection
    {
        None,
        Download,
        Upload
    }
}
