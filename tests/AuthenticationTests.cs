/*
 * Integration tests for the Authentication filter on GetClientId. Each test sends a GET through
 * the running host with a bearer token built from claims. It then checks the status, reason
 * phrase, body, response headers and the rows the request left in IT_M_Analytics and
 * IT_C_ErrDetail. Client seeds a token, OAuth client, user, product and optional scope under one
 * id, and Sql and Rows reach the database through SqlClient. Only the two log tables are emptied
 * before each test, so seeded rows stay, and every test uses ids that no other test uses.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using ActionFilter;
using Xunit;

namespace Tests
{
    // Requests go through the host that ./run.sh test starts: nginx, fastcgi-mono-server4 and the SQL Server stand-in.
    public class AuthenticationTests
    {
        /// <summary>
        /// Route segments are controller Common, productclientid "rpm" and action GetClientId; a
        /// passing request therefore answers "\"rpm\"".
        /// </summary>
        private const string Path = "/api/Common/rpm/GetClientId";
        /// <summary>
        /// One client is shared by every test, and requests are sent one at a time with blocking
        /// .Result.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// xUnit builds a new instance for each test, so both log tables start empty in every test,
        /// while token, client, user, product and scope rows are never deleted.
        /// </summary>
        public AuthenticationTests()
        {
            Sql("delete from IT_M_Analytics");
            Sql("delete from IT_C_ErrDetail");
        }

        [Theory]
        [InlineData(null, 401, "Invalid Authorization Code.")]
        [InlineData("not-base64", 403, "The user might not have the necessary permissions for a resource.")]
        [InlineData("EnvironmentServer=sandbox", 401, "Invalid token for requested environment.")]
        [InlineData("ExpiresUtc=01/01/2020 10:00", 401, "Access Token expired.")]
        [InlineData("Scopes=GetPatCCD", 401, "Invalid Scope.")]
        public void TokenCheckRejects(string claims, int status, string reason)
        {
            // A null value sends no Authorization header, and a value without '=' is sent as the
            // raw bearer value, so "not-base64" reaches the server undecodable. Any other value
            // goes through Token and overrides one default claim; for example,
            // "EnvironmentServer=sandbox" replaces localhost.
            var response = Get(Path, claims == null || !claims.Contains("=") ? claims : Token(claims));
            Assert.Equal(status, (int)response.StatusCode);
            // The reason phrase is compared after trimming, so surrounding whitespace in the
            // filter's phrase does not matter.
            Assert.Equal(reason, response.ReasonPhrase.Trim());
        }

        [Fact]
        public void RejectionsAreLogged()
        {
            // Sends no token, so no client is known; the expected row has empty ClientId and
            // ScopeId because DBNull joins as an empty string.
            Get(Path, null);
            // Client 21 has a GetClientId scope row, but its token claims only GetPatCCD, so it is
            // logged as "Invalid Scope." with its ScopeId.
            Get(Path, Client(21, "mdom", "GetClientId", "Scopes=GetPatCCD"));
            // Client 22 has no scope row, so ScopeId is logged empty and the message is the
            // lowercase "Invalid scope".
            Get(Path, Client(22, "mdom", null, "Scopes=GetPatCCD"));
            // Each logged rejection has Status 400, even where the HTTP response itself is 401, as
            // in TokenCheckRejects.
            Assert.Equal(new[] { "||400|Invalid Client", "21|21|400|Invalid Scope.", "22||400|Invalid scope" },
                Rows("select ClientId, ScopeId, Status, ResponseMessage from IT_M_Analytics"));
            // Rejections by the token check write analytics rows only, never error rows.
            Assert.Empty(Rows("select * from IT_C_ErrDetail"));
        }

        [Fact]
        public void PassedRequestIsLoggedCompressedAndOpenToOtherOrigins()
        {
            var response = Get(Path, Client(31, "mdom", "GetClientId"));
            Assert.Equal(200, (int)response.StatusCode);
            // The body is raw deflate and must be inflated before comparing; the JSON string is
            // the productclientid segment of Path.
            Assert.Equal("\"rpm\"", Inflate(Body(response)));
            Assert.Equal("deflate", response.Content.Headers.ContentEncoding.Single());
            Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
            Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Equal("GET,POST,PATCH,DELETE,PUT,OPTIONS", response.Headers.GetValues("Access-Control-Allow-Methods").Single());
            Assert.Equal("Origin, Content-Type, X-Auth-Token, content-type", response.Headers.GetValues("Access-Control-Allow-Headers").Single());
            // ClientId, AccessTokenPK and ScopeId are all 31 because Client uses one id for every
            // seeded row.
            Assert.Equal(new[] { "31|31|31|200|GET" }, Rows("select ClientId, AccessTokenPK, ScopeId, Status, HttpMethod from IT_M_Analytics"));
        }

        [Fact]
        public void ErrorsAreLogged()
        {
            // An ExpiresUtc that cannot be parsed gives 403 and the first error row, "At Token
            // Validation".
            Assert.Equal(403, (int)Get(Path, Token("ExpiresUtc=not a date")).StatusCode);
            // passes the token check, but is not in IT_M_OauthAccessTokens
            var afterAction = Get(Path, Token("ClientId=none"));
            Assert.Equal(500, (int)afterAction.StatusCode);
            // The error body is compared as plain UTF-8 text, not inflated as passing responses
            // are.
            Assert.Equal("An error has occurred.", Encoding.UTF8.GetString(Body(afterAction)));
            // in IT_M_OauthAccessTokens, but its client has no user
            Sql("insert into IT_M_OauthAccessTokens values (41, '" + Token("ClientId=41", "Scopes=GetPatCCD") + "', 41, 41)");
            var rejection = Get(Path, Token("ClientId=41", "Scopes=GetPatCCD"));
            Assert.Equal(500, (int)rejection.StatusCode);
            Assert.Equal("An error has occurred.", Encoding.UTF8.GetString(Body(rejection)));
            // Rows come in request order, and only the third, whose token row exists, carries
            // ClientID and UserID 41.
            Assert.Equal(new[] { "API|E|||At Token Validation", "API|E|||GetClientId", "API|E|41|41|" },
                Rows("select ModuleName, ErrType, ClientID, UserID, APIName from IT_C_ErrDetail"));
            // Errdesc holds a stack trace, which must pass through the filter class.
            Assert.All(Rows("select Errdesc from IT_C_ErrDetail"), stackTrace => Assert.Contains("ActionFilter.Authentication", stackTrace));
        }

        [Fact]
        public void GetClientIdReadsSegmentFourOnTheAuthServerHost()
        {
            // On the sandbox.localhost host the path carries a /BaseProjectAPI prefix, and the
            // response must still echo "xyz" from the path.
            var response = Get("/BaseProjectAPI/api/Common/xyz/GetClientId", Client(51, "mdom", "GetClientId", "ProductClientID=xyz"), "sandbox.localhost");
            Assert.Equal("\"xyz\"", Inflate(Body(response)));
        }

        [Fact]
        public void DeflateByteIsRawDeflate()
        {
            // CompressionHelper.DeflateByte must produce raw deflate with no zlib header, because
            // Inflate reads it with DeflateStream; a null input gives null.
            Assert.Equal("{\"data\":\"rpm\"}", Inflate(CompressionHelper.DeflateByte(Encoding.UTF8.GetBytes("{\"data\":\"rpm\"}"))));
            Assert.Null(CompressionHelper.DeflateByte(null));
        }

        [Fact]
        public void ClaimsOfAnEarlierRequestAreNotKept()
        {
            // The first request carries every default claim and passes.
            Assert.Equal(200, (int)Get(Path, Client(101, "mdom", "GetClientId")).StatusCode);
            // "Scopes=" empties the claim, so Token leaves Scopes out entirely; the rejection
            // shows the earlier request's GetClientId scope was not reused.
            Assert.Equal("Invalid Scope.", Get(Path, Token("Scopes=")).ReasonPhrase);
        }

        [Fact]
        public void ScopeAllAllowsEveryAction()
        {
            // The token's scope list lacks GetClientId but contains "all", which is enough to
            // pass.
            Assert.Equal(200, (int)Get(Path, Client(61, "mdom", "GetClientId", "Scopes=GetPatCCD,all")).StatusCode);
        }

        [Theory]
        [InlineData(71, "api.localhost", "abc,xyz", "xyz", 200)]
        [InlineData(72, "api.localhost", "abc", "rpm", 200)]
        [InlineData(73, "api.localhost", "abc", "xyz", 401)]
        [InlineData(74, "localhost", "abc", "xyz", 200)]
        public void MdomProductClientIdIsChecked(int id, string host, string productClientIds, string productclientid, int status)
        {
            var response = Get("/api/Common/" + productclientid + "/GetClientId", Client(id, "mdom", "GetClientId", "ProductClientID=" + productClientIds), host);
            Assert.Equal(status, (int)response.StatusCode);
            if (status == 401)
                Assert.Equal("Invalid product clientid.xyz", Encoding.UTF8.GetString(Body(response)));
        }

        [Fact]
        public void PatientPortalLogsItsAllScope()
        {
            // The patientportal product with a scope row named "all" passes, and its analytics row
            // carries that scope's id 81.
            Assert.Equal(200, (int)Get(Path, Client(81, "patientportal", "all", "ProductName=patientportal")).StatusCode);
            Assert.Equal(new[] { "81|200" }, Rows("select ScopeId, Status from IT_M_Analytics"));
        }

        [Fact]
        public void ProductWithoutTheScopeIsForbiddenAfterTheAction()
        {
            // Product "other" has no scope row, so the request is answered 403 after the action
            // with a deflated message and logs no analytics row.
            var response = Get(Path, Client(91, "other", null));
            Assert.Equal(403, (int)response.StatusCode);
            Assert.Equal("Invalid Scope or product.", Inflate(Body(response)));
            Assert.Empty(Rows("select * from IT_M_Analytics"));
        }

        // A token as the sign-in stand-in reads it, with claims that pass the token check unless given otherwise
        // (a claim given empty is left out).
        private static string Token(params string[] claims)
        {
            // Defaults that pass the token check; each given "name=value" replaces or adds one
            // claim. Only the text between the first and second '=' is kept, and a claim without
            // '=' would throw on Split.
            var all = new Dictionary<string, string> { { "EnvironmentServer", "localhost" }, { "ExpiresUtc", "12/31/2099 10:00" }, { "Scopes", "GetClientId" }, { "ProductName", "mdom" }, { "ProductClientID", "abc" } };
            foreach (var claim in claims)
                all[claim.Split('=')[0]] = claim.Split('=')[1];
            // Values are escaped with Uri.EscapeDataString so "12/31/2099 10:00" survives
            // query-string parsing; the pairs are joined with '&', UTF-8 encoded and Base64
            // encoded, and empty values are dropped.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join("&", all.Where(c => c.Value != "").Select(c => c.Key + "=" + Uri.EscapeDataString(c.Value)))));
        }

        // A client of a product, its token in IT_M_OauthAccessTokens and its scope, all under the one id.
        private static string Client(int id, string product, string scope, params string[] claims)
        {
            // The ClientId claim is appended last, so it wins over any ClientId in claims.
            var token = Token(claims.Concat(new[] { "ClientId=" + id }).ToArray());
            // The same id fills every key column, so the token, client, user, product and scope
            // rows all link to each other; the stored token is the exact header value.
            Sql(string.Format("insert into IT_M_OauthAccessTokens values ({0}, '{1}', {0}, {0})", id, token));
            Sql(string.Format("insert into IT_M_Oauthclients values ({0}, {0})", id));
            Sql(string.Format("insert into IT_M_Users values ({0}, {0})", id));
            Sql(string.Format("insert into IT_M_Products values ({0}, '{1}')", id, product));
            // A null scope leaves the client with no scope row, as tests 22 and 91 need.
            if (scope != null)
                Sql(string.Format("insert into IT_M_Scopes values ({0}, '{1}', {0})", id, scope));
            return token;
        }

        private static HttpResponseMessage Get(string path, string token, string host = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost:8080" + path);
            // A null Host falls back to localhost:8080 from the URI, while a given host makes the
            // request look addressed to that name but still connects to localhost:8080.
            request.Headers.Host = host;
            if (token != null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return Http.SendAsync(request).Result;
        }

        private static DataTable Sql(string sql)
        {
            var table = new DataTable();
            // SqlDataAdapter.Fill opens and closes the connection itself. Inserts and deletes also
            // go through Fill and return an empty table.
            using (var connection = new SqlConnection("server=localhost,11433;database=AuthFilter;User ID=sa;Password=AuthFilter"))
                new SqlDataAdapter(sql, connection).Fill(table);
            return table;
        }

        private static string[] Rows(string sql)
        {
            // Each row becomes its columns joined by '|', with DBNull rendered as an empty string,
            // e.g. "||400|Invalid Client".
            return Sql(sql).Rows.Cast<DataRow>().Select(row => string.Join("|", row.ItemArray)).ToArray();
        }

        private static byte[] Body(HttpResponseMessage response)
        {
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        private static string Inflate(byte[] deflated)
        {
            // DeflateStream expects raw deflate, so a body with a zlib or gzip header would fail
            // to inflate here.
            using (var reader = new StreamReader(new DeflateStream(new MemoryStream(deflated), CompressionMode.Decompress)))
                return reader.ReadToEnd();
        }
    }
}
