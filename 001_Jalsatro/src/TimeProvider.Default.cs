/*
 * Abstract UTC clock; the static Current defaults to DefaultTimeProvider and can be reassigned.
 */
using System;

namespace Jalsatro {
	public abstract class TimeProvider {
		public static TimeProvider Current = new DefaultTimeProvider();

		protected TimeProvider() { }

		public abstract DateTime UtcNow { get; }
	}
}
