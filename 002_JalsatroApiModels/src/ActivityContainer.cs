/*
 * Wraps a list of activity records; Activities stays null until something assigns it.
 */
using System.Collections.Generic;

namespace Jalsatro.Api.Models
{
    public class ActivityContainer
    {
        public List<ActivityInfo> Activities { get; set; }
    }
}
