/*
 * Describes how a stored file is encoded: the format, hash and size after decoding.
 */
namespace Jalsatro.Api.Models
{
    public class JalsatroFileEncoding
    {
        public string Name { get; set; }
        public string DecodedFormat { get; set; }
        public string DecodedHash { get; set; }
        public long DecodedSize { get; set; }
    }
}
