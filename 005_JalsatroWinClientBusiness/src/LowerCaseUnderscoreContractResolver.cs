using Newtonsoft.Json.Serialization;
using System.Text.RegularExpressions;

namespace Jalsatro.WinClient.Business
{
    public class LowerCaseUnderscoreContractResolver : DefaultContractResolver
    {
        /// <summary>
        /// Matches every capital letter except one at the start of the string.
        /// </summary>
        private Regex regex = new Regex("(?!(^[A-Z]))([A-Z])");

        protected override string ResolvePropertyName(string propertyName)
        {
            // Check out this question to see why it's lower case + underscores: http://stackoverflow.com/questions/20390409/json-net-how-to-convert-pascalcase-to-lowercasewithunderscores

            return regex.Replace(propertyName, "_$2").ToLower();
        }
    }
}
