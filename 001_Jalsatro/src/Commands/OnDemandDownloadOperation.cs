using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jalsatro.Commands
{
    /// <summary>
    /// Download whose Url is fetched lazily from a callback, so it can be refreshed before each
    /// attempt.
    /// </summary>
    public class OnDemandDownloadOperation : DownloadOperation
    {
        private readonly Func<Task<KeyValuePair<string, string>>> _getDownloadData;
        public OnDemandDownloadOperation(Func<Task<KeyValuePair<string, string>>> getDownloadData) {
            _getDownloadData = getDownloadData;
        }
        
        /// <summary>
        /// Only the key of the returned pair is used, as the new Url; the value is ignored. With no
        /// callback, Url is left unchanged.
        /// </summary>
        public async Task Reload()
        {
            if (_getDownloadData == null) {
                return;
            }

            var keyValue = await _getDownloadData();
            Url = keyValue.Key;
        }
    }
}
