/*
 * Request body that carries a role name and a list of integer-keyed string pairs for
 * authorization.
 */
using System.Collections.Generic;
using System.Web;

namespace NorteNor.FormBuilder.Api
{
    /// <summary>
    /// Save Authorize Input
    /// </summary>
    public class SaveAuthorizeInput
    {
        public string Role { get; set; }
        public List<KeyValuePair<int, string>> Authorizes { get; set; }
    }
}
