/*
 * An item that can be dragged, exposing the path of its file.
 */
using System;

namespace Jalsatro.Interfaces
{
    public interface IDragable
    {
        String FilePath { get; }
    }
}
