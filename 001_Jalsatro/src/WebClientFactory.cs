/*
 * Returns a new WebClientWrapper on every Create call.
 */
using Jalsatro.Interfaces;

namespace Jalsatro {
	public class WebClientFactory : IFactory<IWebClient> {

		public IWebClient Create() {
			return new WebClientWrapper();
		}

	}
}
