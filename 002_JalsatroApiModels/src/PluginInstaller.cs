/*
 * Declares a serializable class that has no members of its own.
 */
using System;

namespace Jalsatro.Api.Models
{
    [Serializable]
    public class PluginInstaller
    {

    }
}
