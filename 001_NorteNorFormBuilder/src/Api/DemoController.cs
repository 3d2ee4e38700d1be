/*
 * Controller under class-wide ApiAuthorize with no actions of its own; its behaviour comes from
 * ApiControllerBase.
 */
using NorteNor.FormBuilder;
using System.Collections.Concurrent;
using System.Web;
using System.Web.Http;
using NorteNor.FormBuilder.Api;

namespace NorteNor.FormBuilder.Api
{
    [ApiAuthorize()]
    public class DemoController : ApiControllerBase
    {
        public DemoController() { }
    }
}
