/*
 * Bit flags, combinable with |, whose values match the Win32 MoveFileEx MOVEFILE_ options.
 */
using System;

namespace Jalsatro.Install.Common
{
    [Flags]
    internal enum MoveFileFlags
    {
        None = 0,
        ReplaceExisting = 1,
        CopyAllowed = 2,
        DelayUntilReboot = 4,
        WriteThrough = 8,
        CreateHardlink = 16,
        FailIfNotTrackable = 32
    }
}
