/*
 * Strips any depth of CommandDecorator layers by recursing into each decorator's Command until a
 * plain command remains.
 */
using Jalsatro.Commands;
using Jalsatro.Interfaces;

namespace Jalsatro.Extensions
{
    public static class QueueExtensions
    {
        public static IQueuedCommand UnwrapDecorators(this IQueuedCommand command)
        {
            return command is CommandDecorator decorator ? decorator.Command.UnwrapDecorators() : command;
        }
    }
}
