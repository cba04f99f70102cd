/*
 * Lets callers read a transfer item's project Guid, which may be null.
 */
using System;

namespace Jalsatro.WinClient.ViewModels
{
    public interface ITransferProjectItem
    {
        Guid? ProjectUuid { get; }
    }
}
