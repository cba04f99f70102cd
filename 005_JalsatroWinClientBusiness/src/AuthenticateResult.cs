/*
 * Carries the outcome of an authentication attempt: whether it succeeded, the resulting User, and
 * whether a network error occurred.
 */
using User = Jalsatro.WinClient.Business.User;

namespace Jalsatro.WinClient.Business
{

    public class AuthenticateResult
    {
        #region Properties

        public bool Success { get; set; }

        public User User { get; set; }
        
        public bool NetworkError { get; set; }

        #endregion
    
    }
}
