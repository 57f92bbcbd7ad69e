/*
 * Guards Web API actions by checking the caller's claims, writes one analytics row per call, and
 * deflate-compresses the bodies of responses that reach the action. OnActionExecuting starts a
 * per-request stopwatch and copies claims into the request-scoped Users store. It then rejects a
 * request whose environment, expiry, scope or product client ID fails; each rejection goes through
 * InsertResponse, which logs an analytics row and returns a copy of the response. OnActionExecuted
 * looks up the token, client, product and scope rows, logs the outcome, compresses the body and
 * adds CORS headers. The stopwatch and the Users values live in HttpContext.Current.Items, so
 * every path needs a live ASP.NET request.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Diagnostics;
using Ionic.Zlib;

namespace ActionFilter
{
    /// <summary>
    /// Checks access before an action runs and logs, compresses and adds CORS headers after it. The
    /// shared state is the per-request stopwatch and the Users store. Both InsertResponse and
    /// OnActionExecuted stop the stopwatch, so ResponseTime covers the time from OnActionExecuting
    /// to that stop.
    /// </summary>
    public class Authentication : ActionFilterAttribute
    {

        // Kept with the request: Web API shares one instance of the attribute between concurrent requests.
        private Stopwatch responseTime
        { get { return HttpContext.Current.Items["responseTime"] as Stopwatch; } set { HttpContext.Current.Items["responseTime"] = value; } }

        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            // Started before any check so that rejected requests also get a response time. It runs
            // for the two bypassed actions as well, whose timing ends in OnActionExecuted.
            responseTime = Stopwatch.StartNew();
            // The action name is lowercased before the comparison, so the two named actions skip
            // every check below whatever their casing. Only base.OnActionExecuting runs for them.
            if (actionContext.ActionDescriptor.ActionName.ToLower() != "getencrid" && actionContext.ActionDescriptor.ActionName.ToLower() != "getdecrid")
            {
                // Default body for the early rejections. The missing-header branch below assigns
                // it to the response before msg is reassigned, so that branch sends this text.
                var msg = new StringContent("The user might not have the necessary permissions for a resource.");
                // Header names are lowercased before the comparison, so any casing of the
                // Authorization header passes this test. Only the header's presence is checked
                // here; its value is looked up later in InsertResponse and OnActionExecuted.
                if (actionContext.Request.Headers.Any(x => string.Equals(x.Key.ToLower(), "authorization")))
                {
                    try
                    {
                        // If the identity is not a ClaimsIdentity, ident is null and the
                        // IsAuthenticated test throws. The catch block then answers 403 and logs
                        // the error.
                        var ident = HttpContext.Current.User.Identity as ClaimsIdentity;
                        Clientrequest getuserdetail = new Clientrequest();
                        //user is authenticated or not()
                        if (ident.IsAuthenticated)
                        {
                            // Each claim is copied into the request-scoped Users store only when
                            // it is present. A missing claim leaves its property null, and later
                            // checks that call ToLower on such a value (EnvironmentServer,
                            // ProductName) throw into the catch block, which answers 403.
                            if (ident.FindFirst("EnvironmentServer") != null)
                                Users.EnvironmentServer = ident.FindFirst("EnvironmentServer").Value;
                            if (ident.FindFirst("ValidRequest") != null)
                                Users.ValidRequest = ident.FindFirst("ValidRequest").Value;
                            if (ident.FindFirst("ClientId") != null)
                                Users.ClientId = ident.FindFirst("ClientId").Value;
                            if (ident.FindFirst("Environment") != null)
                                Users.Environment = ident.FindFirst("Environment").Value;
                            if (ident.FindFirst("Scopes") != null)
                                Users.Scopes = ident.FindFirst("Scopes").Value;
                            if (ident.FindFirst("ExpiresUtc") != null)
                                Users.ExpiresUtc = ident.FindFirst("ExpiresUtc").Value;
                            if (ident.FindFirst("UserId") != null)
                                Users.UserId = ident.FindFirst("UserId").Value;
                            if (ident.FindFirst("ScopeIds") != null)
                                Users.ScopeIds = ident.FindFirst("ScopeIds").Value;
                            if (ident.FindFirst("ProductId") != null)
                                Users.ProductId = ident.FindFirst("ProductId").Value;
                            if (ident.FindFirst("PrisalixUserId") != null)
                                Users.PrisalixUserId = ident.FindFirst("PrisalixUserId").Value;
                            if (ident.FindFirst("ProductName") != null)
                                Users.ProductName = ident.FindFirst("ProductName").Value;
                            if (ident.FindFirst("ProductClientID") != null)
                                Users.ProductClientID = ident.FindFirst("ProductClientID").Value;
                            if (ident.FindFirst("UserName") != null)
                                Users.UserName = ident.FindFirst("UserName").Value;
                            if (ident.FindFirst("Grants") != null)
                                Users.Grants = ident.FindFirst("Grants").Value;
                            if (ident.FindFirst("ClientName") != null)
                            {
                                Users.ClientName = ident.FindFirst("ClientName").Value;
                            }
                            // ToString on a missing HostURL setting throws, which ends in the
                            // catch block. The comparison that follows ignores case, so a claim of
                            // "Api.Host" matches a setting of "api.host".
                            string hosturl = System.Configuration.ConfigurationManager.AppSettings["HostURL"].ToString();
                            // check if enviroment matches
                            if (Users.EnvironmentServer.ToLower() == hosturl.ToLower())
                            {
                                string methodtype = HttpContext.Current.Request.HttpMethod;
                                // Uri.Segments keeps each segment's trailing slash. For
                                // /api/Patient/GetData the segments are "/", "api/", "Patient/"
                                // and "GetData", so this picks "Patient/" and the next line picks
                                // "GetData".
                                var controller = HttpContext.Current.Request.Url.Segments[HttpContext.Current.Request.Url.Segments.Count() - 2];
                                var action = HttpContext.Current.Request.Url.Segments[HttpContext.Current.Request.Url.Segments.Count() - 1];
                                // The expiry test further down parses this claim with
                                // Convert.ToDateTime in the server's current culture and compares
                                // it with DateTime.UtcNow, so the claim is read as a UTC time. An
                                // unparsable value throws and ends in the catch block's 403.
                                string expiresUTC = Users.ExpiresUtc;
                                DateTime dateTime;
                                bool success = DateTime.TryParseExact(expiresUTC, "MM/dd/yyyy HH:mm",
                                      System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dateTime);
                                string host = HttpContext.Current.Request.Url.Host;
                                string Productclientid = string.Empty;
                                // Only for the one special-cased product name is a product client
                                // ID taken from the URL, and only then is the product check below
                                // applied. For /a/b/c/d/e the segments are "/", "a/", "b/", "c/",
                                // "d/" and "e". Segments[4] is "d/", trimmed to "d". On hosts
                                // other than the two configured auth hosts and the fixed host, the
                                // second-to-last segment is used, which in this example is also
                                // "d". A URL with fewer segments throws into the catch block.
                                if (Users.ProductName.ToLower() == "mdom")
                                {
                                    if (host == System.Configuration.ConfigurationManager.AppSettings["SandboxAuthServerURL"].ToString() || host == System.Configuration.ConfigurationManager.AppSettings["ProductionAuthServerURL"].ToString())
                                        Productclientid = HttpContext.Current.Request.Url.Segments[4].TrimEnd('/');
                                    else if (host == "swd1")
                                        Productclientid = HttpContext.Current.Request.Url.Segments[4].TrimEnd('/');
                                    else
                                        Productclientid = HttpContext.Current.Request.Url.Segments[HttpContext.Current.Request.Url.Segments.Count() - 2].TrimEnd('/');
                                }

                                //check token is expired
                                if (DateTime.UtcNow < Convert.ToDateTime(Users.ExpiresUtc))
                                {
                                    //check scopes
                                    bool validscope = false;
                                    // A request passes if any comma-separated entry of the Scopes
                                    // claim equals the last URL segment or is "all", both
                                    // lowercased. Claim "GetData,SaveData" with a URL ending in
                                    // /GetData passes, and claim "ALL" passes every action.
                                    // Entries are not trimmed, so "GetData, SaveData" holds the
                                    // entry " savedata", which matches no action.
                                    if (Users.Scopes != null)
                                    {
                                        var iscope = Users.Scopes.ToLower().Split(',');
                                        for (int i = 0; i < iscope.Count(); i++)
                                        {
                                            if (action.ToLower() == iscope[i].ToLower() || iscope[i].ToLower() == "all")
                                            {
                                                validscope = true;
                                            }
                                        }
                                        if (!validscope)
                                        {

                                            // Each rejection follows the same steps. It builds a
                                            // 401 or 403 response, replaces its body with plain
                                            // text, and hands it to InsertResponse, which writes
                                            // an analytics row and returns a copy. The return
                                            // keeps Response set, so Web API skips the action and
                                            // sends this response.
                                            actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "invalid_request");
                                            actionContext.Response.ReasonPhrase = "Invalid Scope.";
                                            msg = new StringContent("Invalid Scope.");
                                            actionContext.Response.Content = msg;
                                            actionContext.Response = InsertResponse(actionContext);
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "invalid_request");
                                        actionContext.Response.ReasonPhrase = "Invalid Scope.";
                                        msg = new StringContent("Invalid Scope.");
                                        actionContext.Response.Content = msg;
                                        actionContext.Response = InsertResponse(actionContext);
                                        return;
                                    }

                                    //Check Product ClientId
                                    bool validproduct = false;
                                    // The product check is skipped when the request host is
                                    // localhost, and also for every product name other than the
                                    // special-cased one.
                                    if (host != "localhost")
                                    {
                                        if (Users.ProductName.ToLower() == "mdom")
                                        {
                                            if (Users.ProductClientID != null)
                                            {
                                                // Matching works like the scope check: each
                                                // comma-separated, untrimmed entry of the
                                                // ProductClientID claim is compared with the URL's
                                                // client ID, and "all" accepts any ID.
                                                var iproduct = Users.ProductClientID.ToLower().Split(',');
                                                for (int i = 0; i < iproduct.Count(); i++)
                                                {
                                                    if (Productclientid.ToLower() == iproduct[i].ToLower() || iproduct[i].ToLower() == "all")
                                                    {
                                                        validproduct = true;
                                                    }
                                                }
                                                // This one URL value is accepted even when the claim
                                                // lists no matching entry.
                                                if (Productclientid.ToLower() == "rpm")
                                                    validproduct = true;
                                                if (!validproduct)
                                                {
                                                    actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "invalid_request");
                                                    actionContext.Response.ReasonPhrase = "Invalid product.";
                                                    // The rejected client ID is appended to the body, so
                                                    // a URL segment "abc" gives "Invalid product
                                                    // clientid.abc".
                                                    msg = new StringContent("Invalid product clientid." + Productclientid);
                                                    actionContext.Response.Content = msg;
                                                    actionContext.Response = InsertResponse(actionContext);
                                                    return;
                                                }
                                            }
                                            else
                                            {
                                                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "invalid_request");
                                                actionContext.Response.ReasonPhrase = "Invalid product.";
                                                msg = new StringContent("Invalid product clientid.");
                                                actionContext.Response.Content = msg;
                                                actionContext.Response = InsertResponse(actionContext);
                                                return;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when the current UTC time is at or past the
                                    // ExpiresUtc claim. The answer is 401.
                                    actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "Access Token expired.");
                                    actionContext.Response.ReasonPhrase = "Access Token expired.";
                                    msg = new StringContent("Access Token expired.");
                                    actionContext.Response.Content = msg;
                                    actionContext.Response = InsertResponse(actionContext);
                                    return;

                                }
                            }

                            else
                            {
                                // Reached when the EnvironmentServer claim differs from the
                                // HostURL setting. The answer is 401, and the reason phrase keeps
                                // its leading space.
                                actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "The user might not have the necessary permissions for a resource.");
                                actionContext.Response.ReasonPhrase = " Invalid token for requested environment.";
                                msg = new StringContent("The user might not have the necessary permissions for a resource.");
                                actionContext.Response.Content = msg;
                                actionContext.Response = InsertResponse(actionContext);
                                return;
                            }
                        }
                        else
                        {
                            // An identity that is present but not authenticated gets 403, not 401.
                            actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden, "The user might not have the necessary permissions for a resource.");
                            actionContext.Response.ReasonPhrase = "The user might not have the necessary permissions for a resource.";
                            msg = new StringContent("The user might not have the necessary permissions for a resource.");
                            actionContext.Response.Content = msg;
                            actionContext.Response = InsertResponse(actionContext);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception thrown while checking, such as a null claim, an unparsable
                        // expiry or a short URL, becomes a 403. It is logged under the label "At
                        // Token Validation". ErrorLog has no try/catch of its own, so a failure to
                        // reach the database escapes this handler.
                        actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Forbidden, "The user might not have the necessary permissions for a resource.");
                        actionContext.Response.ReasonPhrase = "The user might not have the necessary permissions for a resource.";
                        actionContext.Response.Content = msg;
                        msg = new StringContent("The user might not have the necessary permissions for a resource.");
                        actionContext.Response = InsertResponse(actionContext);
                        ErrorLog(ex, null, null, "At Token Validation");
                    }
                }
                else
                {
                    // No Authorization header gives 401. The body is the default text created at
                    // the start of the method, and InsertResponse still runs; with no token, the
                    // Authorization parameter is an empty string, which leads to its "Invalid
                    // Client" row.
                    actionContext.Response = actionContext.Request.CreateResponse(HttpStatusCode.Unauthorized, "Invalid Authorization Code.Authorization missing");
                    actionContext.Response.ReasonPhrase = "Invalid Authorization Code. ";
                    actionContext.Response.Content = msg;
                    msg = new StringContent("Invalid Authorization Code.");
                    actionContext.Response = InsertResponse(actionContext);
                }
            }
            else
            {
                // Only the two bypassed actions reach here. Every other path either passes all
                // checks without setting Response or leaves a rejection in Response.
                base.OnActionExecuting(actionContext);
            }
        }

        /// <summary>
        /// Response shape with status, data, message and code fields. HiddenData carries
        /// IgnoreDataMember, so serializers that honour data-contract attributes leave it out.
        /// </summary>
        public class GetRPMErrorResponse
        {
            public string status { get; set; }
            public string data { get; set; }
            public string message { get; set; }
            public int code { get; set; }


            [IgnoreDataMember]
            public string HiddenData { get; set; }
        }

        /// <summary>
        /// Runs after the action. It finds the token, client, product and scope rows and writes an
        /// analytics row with the real status code. It then deflates the body, sets the content
        /// type and adds CORS headers. Any exception inside the try replaces the body with a 500
        /// message, so the lookups must succeed for a normal response to go out. For example, a
        /// token that has no row makes Rows[0] throw, and the catch block answers 500.
        /// </summary>
        public override void OnActionExecuted(HttpActionExecutedContext actContext)
        {
            string ClientID = "";

            string UserId = "";
            string APIName = "";
            try
            {
                string data = "";
                // A value stored under the "Exception" request property becomes the
                // ResponseMessage of the analytics row; without one, an empty string is logged.
                if (actContext.Request.Properties.ContainsKey("Exception"))
                {
                    var result = actContext.Request.Properties.Where(t => t.Key == "Exception").ToList();
                    data = result[0].Value.ToString();
                }

                APIName = actContext.Request.RequestUri.AbsolutePath;
                // APIName ends up as the last URL segment. It is only used to choose the content
                // type and to name the API in error rows.
                APIName = HttpContext.Current.Request.Url.Segments[HttpContext.Current.Request.Url.Segments.Count() - 1];
                string connstr = "";
                // Built from four app settings for server, database, user and password.
                // InsertResponse and ErrorLog repeat the same construction.
                connstr = "server=" + ConfigurationManager.AppSettings["AuthFilterServer"] + ";database=" + ConfigurationManager.AppSettings["AuthFilterDB"] + "; User ID=" + ConfigurationManager.AppSettings["AuthFilterUserid"] + "; Password=" + ConfigurationManager.AppSettings["AuthFilterPassword"] + ";";
                SqlConnection conn = new SqlConnection(connstr);
                // Stopping here fixes the logged time at the start of the lookups, so database
                // time is not counted in ResponseTime.
                responseTime.Stop();

                string api = actContext.Request.RequestUri.Segments[actContext.Request.RequestUri.Segments.Count() - 1].ToLower();
                int proid = 0;

                SqlCommand authCommand = new SqlCommand("select * from IT_M_OauthAccessTokens where AccessToken=@AccessToken", conn);
                // Authorization.Parameter is the part after the scheme, so "Bearer xyz" looks up
                // "xyz". A missing header sends an empty string.
                authCommand.Parameters.AddWithValue("@AccessToken", actContext.Request.Headers.Authorization?.Parameter ?? string.Empty);
                DataTable authdt = new DataTable();
                SqlDataAdapter authda = new SqlDataAdapter(authCommand);
                authda.Fill(authdt);
                ClientID = authdt.Rows[0]["ClientId"].ToString();


                // Finds the user that owns the OAuth client, joined to its product. p.Name comes
                // first, so the product name can be read through the "Name" column even though the
                // table also supplies its own columns.
                SqlCommand ClientCommand = new SqlCommand("select p.Name,* from IT_M_Users u inner join IT_M_Products p on ProductID=p.Id where u.Id in (select UserId from IT_M_Oauthclients where Id=@ClientId) ", conn);
                ClientCommand.Parameters.AddWithValue("@ClientId", authdt.Rows[0]["ClientId"].ToString());
                DataTable Productdt = new DataTable();
                SqlDataAdapter Productda = new SqlDataAdapter(ClientCommand);
                Productda.Fill(Productdt);

                // Both ProductID and Name are read from row 0; a client with no user or product
                // row makes this throw into the catch block.
                proid = Convert.ToInt32(Productdt.Rows[0]["ProductID"]);

                // For one product name the scope looked up is that product's "all" scope, whatever
                // the API; for all others it is the scope whose lowercased name equals the
                // lowercased last URL segment.
                DataTable scopedt = new DataTable();
                //get scope id from scopes
                if (Productdt.Rows[0]["Name"].ToString().ToLower() == "patientportal")
                {
                    //for patientportal , we get id of all scope
                    SqlCommand scopeCommand = new SqlCommand("select * from IT_M_Scopes where LOWER(Scope)='all' and ProId=@ProId", conn);
                    scopeCommand.Parameters.AddWithValue("@ProId", proid.ToString());

                    SqlDataAdapter scopeda = new SqlDataAdapter(scopeCommand);
                    scopeda.Fill(scopedt);
                }
                else
                {
                    SqlCommand scopeCommand = new SqlCommand("select * from IT_M_Scopes where LOWER(Scope)=@Scope and ProId=@ProId", conn);
                    scopeCommand.Parameters.AddWithValue("@Scope", api);
                    scopeCommand.Parameters.AddWithValue("@ProId", proid.ToString());

                    SqlDataAdapter scopeda = new SqlDataAdapter(scopeCommand);
                    scopeda.Fill(scopedt);
                }

                //Request has scoped or product does not exist
                if (scopedt.Rows.Count == 0)
                {
                    // No matching scope turns whatever the action returned into a 403. This
                    // response then goes through compression below like any other.
                    actContext.Response.Content = new System.Net.Http.StringContent("Invalid Scope or product.");
                    actContext.Response.StatusCode = System.Net.HttpStatusCode.Forbidden;
                    actContext.Response.ReasonPhrase = System.Net.HttpStatusCode.Forbidden.ToString();
                }
                else
                {
                    // A null Response with an exception means the action failed before producing
                    // one, and only the error is logged. A null Response without an exception logs
                    // nothing.
                    if (actContext.Response != null)
                    {
                        conn.Open();

                        ClientID = authdt.Rows[0]["ClientId"].ToString();
                        UserId = authdt.Rows[0]["UserId"].ToString();
                        SqlCommand cmd = new SqlCommand("insert into IT_M_Analytics (ClientId, AccessTokenPK, ScopeId, Environment, Status, ResponseMessage, ResponseTime, CreatedBy, CreatedDate, HttpMethod, RequestURL) values (@ClientId, @AccessTokenPK, @ScopeId, @Environment, @Status, @ResponseMessage, @ResponseTime, @CreatedBy, @CreatedDate, @HttpMethod, @RequestURL)", conn);
                        cmd.Parameters.AddWithValue("@ClientId", authdt.Rows[0]["ClientId"].ToString());
                        cmd.Parameters.AddWithValue("@AccessTokenPK", authdt.Rows[0]["Id"].ToString());
                        // The scope ID goes through Convert.ToInt32, so a non-numeric ID column
                        // throws into the catch block and turns the response into a 500.
                        cmd.Parameters.AddWithValue("@ScopeId", Convert.ToInt32(scopedt.Rows[0]["ID"]).ToString());
                        cmd.Parameters.AddWithValue("@Environment", Users.Environment ?? string.Empty);
                        // Unlike InsertResponse, this row records the real status, such as 200 for
                        // a normal result or 404 from the action.
                        cmd.Parameters.AddWithValue("@Status", Convert.ToInt32(actContext.Response.StatusCode).ToString());
                        cmd.Parameters.AddWithValue("@ResponseMessage", data);
                        // Written in the current culture, so 1.5 seconds may appear as "1.5" or
                        // "1,5".
                        cmd.Parameters.AddWithValue("@ResponseTime", responseTime.Elapsed.TotalSeconds.ToString());
                        cmd.Parameters.AddWithValue("@CreatedBy", authdt.Rows[0]["UserId"].ToString());
                        // Local server time, not UTC, formatted as year-month-day with
                        // milliseconds.
                        cmd.Parameters.AddWithValue("@CreatedDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                        cmd.Parameters.AddWithValue("@HttpMethod", HttpContext.Current.Request.HttpMethod);
                        cmd.Parameters.AddWithValue("@RequestURL", HttpContext.Current.Request.Url.AbsoluteUri);
                        cmd.ExecuteNonQuery();

                        conn.Close();
                    }
                    else if (actContext.Exception != null)
                    {
                        ErrorLog(actContext.Exception, UserId, ClientID, APIName);
                    }
                }


                if (actContext.Response != null)
                {
                    //Adding Deflare Compression Code
                    var content = actContext.Response.Content;
                    // Reads the whole body synchronously with .Result. A null Content becomes an
                    // empty byte array, which is sent with the deflate header below.
                    var bytes = content == null ? null : content.ReadAsByteArrayAsync().Result;
                    var zlibbedContent = bytes == null ? new byte[0] :
                    CompressionHelper.DeflateByte(bytes);
                    // The new ByteArrayContent drops the original content headers, so the
                    // Content-Type set below is the only one the response carries.
                    actContext.Response.Content = new System.Net.Http.ByteArrayContent(zlibbedContent);
                    actContext.Response.Content.Headers.Remove("Content-Type");

                    //For supporting .Net Connection
                    actContext.Response.Content.Headers.Add("Content-encoding", "deflate");
                    // Only this API name is labelled as XML; every other response is labelled
                    // JSON, whatever the action produced.
                    if (APIName == "GetPatCCD")
                    {
                        actContext.Response.Content.Headers.Add("Content-Type", "application/xml");
                    }
                    else
                    {
                        actContext.Response.Content.Headers.Add("Content-Type", "application/json");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure above, whether a lookup, an insert or compression, replaces the body
                // with a plain message and sets 500. The error is logged with whatever client,
                // user and API name were known at that point.
                var msg = new StringContent("An error has occurred.");
                if (actContext.Response != null)
                {
                    actContext.Response.Content = msg;
                    actContext.Response.StatusCode = HttpStatusCode.InternalServerError;
                }

                ErrorLog(ex, UserId, ClientID, APIName);
            }
            // Added after the try/catch, so the CORS headers go on every non-null response, error
            // responses included.
            actContext.Response?.Headers.Add("Access-Control-Allow-Origin", "*");

            actContext.Response?.Headers.Add("Access-Control-Allow-Methods", "GET,POST,PATCH,DELETE,PUT,OPTIONS");
            actContext.Response?.Headers.Add("Access-Control-Allow-Headers", "Origin, Content-Type, X-Auth-Token, content-type");

            base.OnActionExecuted(actContext);
        }

        /// <summary>
        /// Logs a rejection from OnActionExecuting as an analytics row and returns a new response
        /// that copies the rejection's reason phrase, status and body. It picks one of three rows:
        /// "Invalid Client" when the token has no row, "Invalid scope" when the API has no scope
        /// for the client's product, and otherwise a full row whose message is the reason phrase.
        /// If anything fails, it returns a 500 copy instead.
        /// </summary>
        public HttpResponseMessage InsertResponse(HttpActionContext actionContext)
        {
            string ClientID = "";

            string UserId = "";
            // The copy is made before the try, so the catch can still return it after changing its
            // body and status.
            HttpResponseMessage response = new HttpResponseMessage();
            response.ReasonPhrase = actionContext.Response.ReasonPhrase;
            response.StatusCode = actionContext.Response.StatusCode;
            response.Content = actionContext.Response.Content;

            try
            {
                string connstr = "";
                connstr = "server=" + ConfigurationManager.AppSettings["AuthFilterServer"] + ";database=" + ConfigurationManager.AppSettings["AuthFilterDB"] + "; User ID=" + ConfigurationManager.AppSettings["AuthFilterUserid"] + "; Password=" + ConfigurationManager.AppSettings["AuthFilterPassword"] + ";";

                int proid = 0;
                SqlConnection conn = new SqlConnection(connstr);
                // Stops the shared stopwatch; the logged time therefore covers the checks up to
                // this rejection.
                responseTime.Stop();

                string api = actionContext.Request.RequestUri.Segments[actionContext.Request.RequestUri.Segments.Count() - 1].ToLower();

                SqlCommand authCommand = new SqlCommand("select * from IT_M_OauthAccessTokens where AccessToken=@AccessToken", conn);
                authCommand.Parameters.AddWithValue("@AccessToken", actionContext.Request.Headers.Authorization?.Parameter ?? string.Empty);
                DataTable authdt = new DataTable();
                SqlDataAdapter authda = new SqlDataAdapter(authCommand);
                authda.Fill(authdt);

                // Opened after the Fill call, which opens and closes the connection by itself; the
                // inserts and the later Fill calls use this open connection.
                conn.Open();

                string data = "";
                // An unknown or empty token gives a row with blank client, token, scope and user
                // fields and the fixed message "Invalid Client".
                if (authdt.Rows.Count == 0)
                {
                    data = "insert into IT_M_Analytics (ClientId, AccessTokenPK, ScopeId, Environment, Status, ResponseMessage, ResponseTime, CreatedBy, CreatedDate, HttpMethod, RequestURL) values ('','', '', @Environment, @Status, 'Invalid Client', @ResponseTime, '', @CreatedDate, @HttpMethod, @RequestURL)";
                    SqlCommand cmd = new SqlCommand(data, conn);
                    cmd.Parameters.AddWithValue("@Environment", Users.Environment ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Status", Convert.ToInt32(HttpStatusCode.BadRequest).ToString());
                    cmd.Parameters.AddWithValue("@ResponseTime", responseTime.Elapsed.TotalSeconds.ToString());
                    cmd.Parameters.AddWithValue("@CreatedDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    cmd.Parameters.AddWithValue("@HttpMethod", HttpContext.Current.Request.HttpMethod);
                    cmd.Parameters.AddWithValue("@RequestURL", HttpContext.Current.Request.Url.AbsoluteUri);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    return response;
                }

                ClientID = authdt.Rows[0]["ClientId"].ToString();
                UserId = authdt.Rows[0]["UserId"].ToString();

                // Unlike OnActionExecuted, this reads ProductID straight from the user row without
                // joining products. A client without a user row makes Rows[0] throw, which leads
                // to the 500 branch.
                SqlCommand ClientCommand = new SqlCommand("select * from IT_M_Users where Id in (select UserId from IT_M_Oauthclients where Id=@ClientId)", conn);
                ClientCommand.Parameters.AddWithValue("@ClientId", authdt.Rows[0]["ClientId"].ToString());
                DataTable Productdt = new DataTable();
                SqlDataAdapter Productda = new SqlDataAdapter(ClientCommand);
                Productda.Fill(Productdt);

                proid = Convert.ToInt32(Productdt.Rows[0]["ProductID"]);

                // Compares the stored Scope with the lowercased URL segment without LOWER(), so
                // whether a stored "GetData" matches "getdata" depends on the column's collation.
                SqlCommand scopeCommand = new SqlCommand("select * from IT_M_Scopes where Scope=@Scope and ProId=@ProId", conn);
                scopeCommand.Parameters.AddWithValue("@Scope", api);
                scopeCommand.Parameters.AddWithValue("@ProId", proid.ToString());
                DataTable scopedt = new DataTable();
                SqlDataAdapter scopeda = new SqlDataAdapter(scopeCommand);
                scopeda.Fill(scopedt);

                // validate client id
                if (String.IsNullOrEmpty(data) && scopedt.Rows.Count == 0)
                {
                    // data is still empty here, since the no-token branch returned, so only the
                    // scope row count decides this branch. The scope column is left blank.
                    data = "insert into IT_M_Analytics (ClientId, AccessTokenPK, ScopeId, Environment, Status, ResponseMessage, ResponseTime, CreatedBy, CreatedDate, HttpMethod, RequestURL) values (@ClientId, @AccessTokenPK, '', @Environment, @Status, 'Invalid scope', @ResponseTime, @CreatedBy, @CreatedDate, @HttpMethod, @RequestURL)";
                    SqlCommand cmd = new SqlCommand(data, conn);
                    cmd.Parameters.AddWithValue("@ClientId", authdt.Rows[0]["ClientId"].ToString());
                    cmd.Parameters.AddWithValue("@AccessTokenPK", authdt.Rows[0]["Id"].ToString());
                    cmd.Parameters.AddWithValue("@Environment", Users.Environment ?? string.Empty);
                    cmd.Parameters.AddWithValue("@Status", Convert.ToInt32(HttpStatusCode.BadRequest).ToString());
                    cmd.Parameters.AddWithValue("@ResponseTime", responseTime.Elapsed.TotalSeconds.ToString());
                    cmd.Parameters.AddWithValue("@CreatedBy", authdt.Rows[0]["UserId"].ToString());
                    cmd.Parameters.AddWithValue("@CreatedDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                    cmd.Parameters.AddWithValue("@HttpMethod", HttpContext.Current.Request.HttpMethod);
                    cmd.Parameters.AddWithValue("@RequestURL", HttpContext.Current.Request.Url.AbsoluteUri);
                    cmd.ExecuteNonQuery();
                    conn.Close();
                    return response;
                }
                // Full row for a known token and a known scope; ResponseMessage is the rejection's
                // reason phrase.
                data = "insert into IT_M_Analytics (ClientId, AccessTokenPK, ScopeId, Environment, Status, ResponseMessage, ResponseTime, CreatedBy, CreatedDate, HttpMethod, RequestURL) values (@ClientId, @AccessTokenPK, @ScopeId, @Environment, @Status, @ResponseMessage, @ResponseTime, @CreatedBy, @CreatedDate, @HttpMethod, @RequestURL)";
                SqlCommand cmds = new SqlCommand(data, conn);
                cmds.Parameters.AddWithValue("@ClientId", authdt.Rows[0]["ClientId"].ToString());
                cmds.Parameters.AddWithValue("@AccessTokenPK", authdt.Rows[0]["Id"].ToString());
                cmds.Parameters.AddWithValue("@ScopeId", Convert.ToInt32(scopedt.Rows[0]["ID"]).ToString());
                cmds.Parameters.AddWithValue("@Environment", Users.Environment ?? string.Empty);
                // Every row written by this method records 400, whatever status the rejection
                // carries (401 or 403).
                cmds.Parameters.AddWithValue("@Status", Convert.ToInt32(HttpStatusCode.BadRequest).ToString());
                cmds.Parameters.AddWithValue("@ResponseMessage", actionContext.Response.ReasonPhrase ?? string.Empty);
                cmds.Parameters.AddWithValue("@ResponseTime", responseTime.Elapsed.TotalSeconds.ToString());
                cmds.Parameters.AddWithValue("@CreatedBy", authdt.Rows[0]["UserId"].ToString());
                cmds.Parameters.AddWithValue("@CreatedDate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"));
                cmds.Parameters.AddWithValue("@HttpMethod", HttpContext.Current.Request.HttpMethod);
                cmds.Parameters.AddWithValue("@RequestURL", HttpContext.Current.Request.Url.AbsoluteUri);
                cmds.ExecuteNonQuery();

                conn.Close();
                return response;
            }
            catch (Exception ex)
            {
                // Any failure, including a failed insert, turns the returned copy into a 500 with
                // a plain message. The copy keeps the original reason phrase. The API name is
                // logged as empty.
                response.Content = new System.Net.Http.StringContent("An error has occurred.");
                response.StatusCode = HttpStatusCode.InternalServerError;
                ErrorLog(ex, UserId, ClientID, "");
                return response;
            }
        }

        /// <summary>
        /// Writes one row to the error table with the stack trace, the message plus any inner
        /// exception message, and the given client, user and API name. It opens and closes its own
        /// connection and has no try/catch, so any database failure propagates to the caller.
        /// </summary>
        public void ErrorLog(Exception error, string UserId, string ClientID, string APIName)
        {
            string connstr = "";
            connstr = "server=" + ConfigurationManager.AppSettings["AuthFilterServer"] + ";database=" + ConfigurationManager.AppSettings["AuthFilterDB"] + "; User ID=" + ConfigurationManager.AppSettings["AuthFilterUserid"] + "; Password=" + ConfigurationManager.AppSettings["AuthFilterPassword"] + ";";

            SqlConnection conn = new SqlConnection(connstr);
            conn.Open();

            // Only one level of inner exception is kept; deeper causes are not recorded.
            string innerex = error.InnerException != null ? error.InnerException.Message : "";
            string data = "insert into IT_C_ErrDetail (e.ModuleName, e.Errdesc, e.ErrDate, e.ErrType, ErrById, Error, ClientID, UserID, APIName) values ('API', @Errdesc, @ErrDate, 'E', '', @Error, @ClientID, @UserID, @APIName)";
            SqlCommand cmd = new SqlCommand(data, conn);
            cmd.Parameters.AddWithValue("@Errdesc", error.StackTrace ?? string.Empty);
            // Local time in the current culture's default format, unlike the fixed format used for
            // analytics rows.
            cmd.Parameters.AddWithValue("@ErrDate", System.DateTime.Now.ToString());
            cmd.Parameters.AddWithValue("@Error", error.Message + ", InnerEx : " + innerex);
            // Null identifiers are stored as empty strings.
            cmd.Parameters.AddWithValue("@ClientID", ClientID ?? string.Empty);
            cmd.Parameters.AddWithValue("@UserID", UserId ?? string.Empty);
            cmd.Parameters.AddWithValue("@APIName", APIName ?? string.Empty);
            cmd.ExecuteNonQuery();
            conn.Close();
        }

        /// <summary>
        /// Returns the product client ID segment of the current request URL, trimmed of its slash.
        /// It uses index 4 on the two configured auth hosts and the fixed host, and index 3
        /// elsewhere. For /a/b/c/d the segments are "/", "a/", "b/", "c/" and "d", so index 3 gives
        /// "c". The fallback index differs from the second-to-last segment that OnActionExecuting
        /// uses. A short URL or a missing setting throws, and the catch block rethrows.
        /// </summary>
        public static string GetClientId()
        {
            try
            {
                string host = HttpContext.Current.Request.Url.Host;
                string Productclientid = string.Empty;
                if (host == System.Configuration.ConfigurationManager.AppSettings["SandboxAuthServerURL"].ToString() || host == System.Configuration.ConfigurationManager.AppSettings["ProductionAuthServerURL"].ToString())
                {
                    Productclientid = HttpContext.Current.Request.Url.Segments[4].TrimEnd('/');
                }
                else if (host == "swd1")
                {
                    Productclientid = HttpContext.Current.Request.Url.Segments[4].TrimEnd('/');
                }
                else
                {
                    Productclientid = HttpContext.Current.Request.Url.Segments[3].TrimEnd('/');
                }
                return Productclientid;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
    /// <summary>
    /// Compresses byte arrays for OnActionExecuted's response bodies.
    /// </summary>
    public class CompressionHelper
    {
        /// <summary>
        /// Returns null for null input and otherwise returns raw deflate data at the fastest level.
        /// The compressor is disposed before ToArray, because the final compressed block is only
        /// written to the MemoryStream on dispose; reading earlier would give a truncated stream.
        /// </summary>
        public static byte[] DeflateByte(byte[] bytes)
        {
            if (bytes == null)
                return null;
            using (var output = new MemoryStream())
            {
                using (var compressor = new Ionic.Zlib.DeflateStream(output, Ionic.Zlib.CompressionMode.Compress, Ionic.Zlib.CompressionLevel.Level1))
                {
                    compressor.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }
    }

    // The claims of the current request, kept with it.
    public class Users
    {
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so the ClientId getter reads
        /// Items["Users.ClientId"]. The result is null when nothing was set for this request.
        /// HttpContext.Current must be non-null, so calls outside an ASP.NET request throw.
        /// </summary>
        private static string Get([CallerMemberName] string name = null)
        {
            return HttpContext.Current.Items["Users." + name] as string;
        }

        /// <summary>
        /// Stores under the same "Users." plus property-name key, so each value lasts only as long
        /// as the current request's Items.
        /// </summary>
        private static void Set(string value, [CallerMemberName] string name = null)
        {
            HttpContext.Current.Items["Users." + name] = value;
        }

        /// <summary>
        /// Every property follows this pattern: a static accessor whose value is separate for each
        /// request. OnActionExecuting fills those whose claims are present, and Environment is read
        /// back when analytics rows are written.
        /// </summary>
        public static string ClientId
        { get { return Get(); } set { Set(value); } }
        public static string PrisalixUserId
        { get { return Get(); } set { Set(value); } }
        public static string ProductName { get { return Get(); } set { Set(value); } }

        public static string ProductClientID { get { return Get(); } set { Set(value); } }
        public static string ScopeIds { get { return Get(); } set { Set(value); } }
        public static string ProductId { get { return Get(); } set { Set(value); } }

        public static string Expire { get { return Get(); } set { Set(value); } }

        public static string UserData { get { return Get(); } set { Set(value); } }


        public static string Environment { get { return Get(); } set { Set(value); } }

        public static string EnvironmentServer { get { return Get(); } set { Set(value); } }
        public static string ValidRequest { get { return Get(); } set { Set(value); } }
        public static string Scopes { get { return Get(); } set { Set(value); } }

        public static string UserId { get { return Get(); } set { Set(value); } }

        public static string PrisalixUser { get { return Get(); } set { Set(value); } }

        public static string UserName { get { return Get(); } set { Set(value); } }

        public static string Grants { get { return Get(); } set { Set(value); } }
        public static string ClientName { get { return Get(); } set { Set(value); } }

        /// <summary>
        /// Holds the raw claim text. The expiry check parses it with Convert.ToDateTime and treats
        /// it as UTC.
        /// </summary>
        public static string ExpiresUtc { get { return Get(); } set { Set(value); } }

    }

    /// <summary>
    /// Plain instance holder with the same string fields as Users. Its values are not tied to the
    /// request context.
    /// </summary>
    public class Clientrequest
    {
        public string ClientId { get; set; }
        public string PrisalixUserId { get; set; }
        public string ProductName { get; set; }

        public string ProductClientID { get; set; }
        public string Expire { get; set; }

        public string UserData { get; set; }


        public string Environment { get; set; }

        public string EnvironmentServer { get; set; }
        public string ValidRequest { get; set; }
        public string Scopes { get; set; }

        public string UserId { get; set; }

        public string PrisalixUser { get; set; }


        public string UserName { get; set; }

        public string Grants { get; set; }
        public string ClientName { get; set; }

        public string ExpiresUtc { get; set; }
    }
}
