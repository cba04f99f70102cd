/*
 * A command carrying a Guid that identifies one execution of it.
 */
using System;

namespace Jalsatro.Interfaces
{
    public interface IExecutableCommand
    {
        Guid ExecutionId { get; }
    }
}
