/*
 * Body of the health-check call, which holds just a message string.
 */
namespace Jalsatro.Api.Models
{
    public class Health
    {
        public string Message { get; set; }
    }
}
