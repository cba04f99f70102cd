/*
 * Supplies the real system clock in UTC as a TimeProvider.
 */
using System;

namespace Jalsatro
{
    public class DefaultTimeProvider : TimeProvider
    {
        public override DateTime UtcNow
        {
            get { return DateTime.UtcNow; }
        }
    }
}
