/*
 * Exposes one GET action, guarded by the Authentication filter, that returns
 * Authentication.GetClientId().
 */
using System.Web.Http;
using ActionFilter;

namespace BaseProjectAPI.Controllers
{
    [Authentication]
    public class CommonController : ApiController
    {
        [HttpGet]
        public string GetClientId()
        {
            return Authentication.GetClientId();
        }
    }
}
