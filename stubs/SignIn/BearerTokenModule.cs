// Stand-in for the sign-in service: in production an OAuth server issues the tokens and OWIN bearer
// middleware turns them into the ClaimsIdentity that the filter reads. Here the bearer token is the
// Base64 of URL-encoded claim pairs (EnvironmentServer=localhost&Scopes=GetClientId&...).
using System;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Web;

namespace BaseProjectAPI
{
    public class BearerTokenModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.AuthenticateRequest += (sender, e) =>
            {
                var context = ((HttpApplication)sender).Context;
                var header = context.Request.Headers["Authorization"];
                if (header == null || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                    return;
                try
                {
                    // Any Base64 claim list is accepted; OWIN middleware accepts only tokens it
                    // can unprotect.
                    var pairs = HttpUtility.ParseQueryString(Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(7).Trim())));
                    var claims = pairs.AllKeys.Where(key => key != null).Select(key => new Claim(key, pairs[key]));
                    context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Bearer"));
                }
                catch (FormatException)
                {
                }
            };
        }

        public void Dispose()
        {
        }
    }
}
