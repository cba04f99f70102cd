/*
 * Asks the user something asynchronously, with an optional description, and returns an answer of
 * type T.
 */
using System.Threading.Tasks;

namespace Jalsatro.Interfaces
{
    public interface IUserQuery<T>
    {
        Task<T> QueryUserAsync(string message, string description = null);
    }
}
