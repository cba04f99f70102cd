using Jalsatro.Api.Models;
using System.Collections.Generic;

namespace Jalsatro.WinClient.Business
{
    /// <summary>
    /// Comparer class that helps us get distinct items from a list by using its name property
    /// </summary>
    public class PluginNameComparer : IEqualityComparer<Plugin>
    {
        public bool Equals(Plugin x, Plugin y)
        {
            return x.Name == y.Name;
        }

        public int GetHashCode(Plugin obj)
        {
            // A null Name throws here; the hash must stay consistent with the exact-name Equals.
            return obj.Name.GetHashCode();
        }
    }
}
