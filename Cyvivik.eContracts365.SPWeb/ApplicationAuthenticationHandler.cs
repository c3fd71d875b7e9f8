/*
 * A Web API message handler screens each request's input, then attaches a caller identity before
 * passing the request on. For POST and PUT it reads the body and picks a validator by the last
 * path segment. For other methods it checks each non-empty query value instead. Identity comes
 * from the eContracts-ApiKey header, or from a fixed or query-supplied name for a few mail-service
 * and swagger paths. Any failed step returns a 400 built by requestCancel, so base.SendAsync runs
 * only when every check passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Cyvivik.eContracts365.SPWeb
{
    public class ApplicationAuthenticationHandler : DelegatingHandler
    {
        private const string InvalidToken = "Invalid Authorization-Token";
        private const string MissingToken = "Missing Authorization-Token";
        
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            IEnumerable<string> apiKeyHeaderValues = null;

            eContractsHtmlSanitizer eContractsSanitizer = new eContractsHtmlSanitizer();


                var method = request.Method.Method;
            
            // Only POST and PUT bodies are read and validated; every other method falls through to
            // the per-value query check in the else branch.
            if (method == "POST" || method == "PUT" )
            {
                 string requestBody = string.Empty;
                // The read is blocked on with Wait so requestBody is filled before the checks
                // below; with no Content it stays empty.
                if(request.Content != null)
                request.Content.ReadAsStringAsync().ContinueWith(task =>
                {
                     requestBody = task.Result;
                }, cancellationToken).Wait();



                // Only the value of the first query pair is kept, so on POST and PUT any later
                // query values go unchecked.
                var postGetBody = string.Empty;
                if(request.GetQueryNameValuePairs().Any())
                    postGetBody = request.GetQueryNameValuePairs().FirstOrDefault().Value;
                if (request.RequestUri != null)
                {
                    if (!string.IsNullOrEmpty(request.RequestUri.AbsolutePath))
                    {

                        // The last clause matches a POST whose path has amendments two segments
                        // before the end: "/api/amendments/12/files" splits into five parts,
                        // Take(3) ends at "amendments". These routes get the message validator
                        // instead of IsValidInput.
                        if (request.RequestUri.AbsolutePath.Split('/').LastOrDefault() == "correspondence" || request.RequestUri.AbsolutePath.Split('/').LastOrDefault() == "addwithdoc" || request.RequestUri.AbsolutePath.Split('/').LastOrDefault() == "amendments" || (request.Method.Method == "POST" && request.RequestUri.AbsolutePath.Split('/').Take(request.RequestUri.AbsolutePath.Split('/').Length - 2).LastOrDefault() == "amendments"))
                        {
                            if (!eContractsSanitizer.IsValidInputMsg(requestBody))
                            {
                                return requestCancel(request, cancellationToken, "Invalid Input");
                            }                                
                        }
                        else if (string.IsNullOrEmpty(requestBody) && request.RequestUri.AbsolutePath.Split('/').LastOrDefault() == "GetRequestUser")
                        {
                            // A GetRequestUser call with an empty body is judged by its first
                            // query value instead.
                            if (!eContractsSanitizer.IsValidInput(postGetBody))
                            {
                                return requestCancel(request, cancellationToken, "Invalid Input");
                            }
                        }
                        else if (request.RequestUri.AbsolutePath.Split('/').LastOrDefault() != "Logout" && !string.IsNullOrEmpty(requestBody))
                        {
                            // Logout bodies and empty bodies skip validation here.
                            if (!eContractsSanitizer.IsValidInput(requestBody))
                            {
                                return requestCancel(request, cancellationToken, "Invalid Input");
                            }
                        }
                    }
                    else if (string.IsNullOrEmpty(requestBody) && request.RequestUri.Query != "")
                    {
                        // Reached only when the absolute path is empty: the first query value is
                        // checked if the body is empty and a query exists, otherwise the body is.
                        if (!eContractsSanitizer.IsValidInput(postGetBody))
                        {
                            return requestCancel(request, cancellationToken, "Invalid Input");
                        }
                    }
                    else if (!eContractsSanitizer.IsValidInput(requestBody))
                    {
                        return requestCancel(request, cancellationToken, "Invalid Input");
                    }
                }
                else if (!eContractsSanitizer.IsValidInput(requestBody))
                {
                    return requestCancel(request, cancellationToken, "Invalid Input");
                }
            }
            else 
            {
                // Empty query values are skipped; the first failing value ends the request with a
                // 400.
                foreach (var key in request.GetQueryNameValuePairs())
                {
                    if (!string.IsNullOrEmpty(key.Value) && !eContractsSanitizer.IsValidInput(key.Value))
                    {
                        return requestCancel(request, cancellationToken, "Invalid Input");
                    }
                }
            }
            

            // Only the first header value is used as the token.
            if (request.Headers.TryGetValues("eContracts-ApiKey", out apiKeyHeaderValues))
            {


                Cyvivik.eContracts365.AccountManager.AccountManager accountManager = new Cyvivik.eContracts365.AccountManager.AccountManager();
                string token = apiKeyHeaderValues.First();
                // The decrypted token must split on '~' into exactly two parts, the first being
                // the user name; any other count is answered as a missing token.
                string[] temp = accountManager.Decrypt(token).Split('~');
                if (temp.Length == 2)
                {
                    string userName = temp[0];
                    // Validation is given the raw header token, not the decrypted text.
                    if (accountManager.ValidateApiKey(userName, token))
                    {
                        Claim nameClaim = new Claim(ClaimTypes.Name, userName);
                        ClaimsPrincipal principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { nameClaim }, "eContractsApiKey"));
                        // Both Thread.CurrentPrincipal and HttpContext.Current.User are set so
                        // code reading either one sees the caller. HttpContext.Current is null
                        // outside an ASP.NET request, hence the check.
                        Thread.CurrentPrincipal = principal;
                        if (System.Web.HttpContext.Current != null)
                        {
                            System.Web.HttpContext.Current.User = principal;
                            
                        }
                    }
                    else
                    {
                        return requestCancel(request, cancellationToken, InvalidToken);
                    }
                }
                else
                {
                    return requestCancel(request, cancellationToken, MissingToken);
                }
            }
            else if (request.RequestUri.AbsolutePath.Contains("api/mailservice/userdetail"))
            {
                // The name comes from the office365emailid query value, matched ignoring case. If
                // it is absent or empty, GetQueryString returns null and the Claim constructor
                // throws ArgumentNullException.
                string eContractsuser = GetQueryString(request, "office365emailid");
                Claim nameClaim = new Claim(ClaimTypes.Name, eContractsuser);
                ClaimsPrincipal principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { nameClaim }, "eContractsApiKey"));
                Thread.CurrentPrincipal = principal;
                if (System.Web.HttpContext.Current != null)
                {
                    System.Web.HttpContext.Current.User = principal;
                }
            }
            else if (request.RequestUri.AbsolutePath.Contains("api/mailservice/Callback"))
            {
                // The Callback path gets the fixed name "RS" without any header; the Contains
                // checks on the path are case-sensitive.
                string callerAgentName = "RS";
                Claim nameClaim = new Claim(ClaimTypes.Name, callerAgentName);
                ClaimsPrincipal principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { nameClaim }, "eContractsApiKey"));
                Thread.CurrentPrincipal = principal;
                if (System.Web.HttpContext.Current != null)
                {
                    System.Web.HttpContext.Current.User = principal;
                }
            }
            else if (request.RequestUri.AbsolutePath.Contains("swagger/docs") || request.RequestUri.AbsolutePath.Contains("swagger/ui"))
            {
                // auto login for swagger  API service
                string swaggerUser = "SAH";
                Claim nameClaim = new Claim(ClaimTypes.Name, swaggerUser);
                // Swagger requests carry their own authentication type, so they can be told apart
                // from API-key callers.
                ClaimsPrincipal principal = new ClaimsPrincipal(new ClaimsIdentity(new[] { nameClaim }, "SwagerAPIHelper"));
                Thread.CurrentPrincipal = principal;
                if (System.Web.HttpContext.Current != null)
                {
                    System.Web.HttpContext.Current.User = principal;
                }
            }            
            else
            {
                // A request with no API key header that matches none of the listed paths is
                // rejected.
                return requestCancel(request, cancellationToken, MissingToken);
            }

            // The inner handler and controller run only after input and identity checks passed.
            return base.SendAsync(request, cancellationToken);
        }
        /// <summary>
        /// Builds an already-completed 400 response whose plain-text body is the given message, so
        /// SendAsync can return it directly.
        /// </summary>
        private Task<HttpResponseMessage> requestCancel(HttpRequestMessage request, CancellationToken cancellationToken, string message)
        {
            var response = new HttpResponseMessage();
            response = request.CreateResponse(System.Net.HttpStatusCode.BadRequest);

            response.Content = new System.Net.Http.StringContent(message);
            return Task.FromResult(response);

        }
        /// <summary>
        /// Builds a case-insensitive map of query values; ToDictionary throws ArgumentException if
        /// two keys differ only by case.
        /// </summary>
        private Dictionary<string, string> GetQueryStrings(HttpRequestMessage request)
        {
            return request.GetQueryNameValuePairs()
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }

        private string GetQueryString(HttpRequestMessage request, string key)
        {
            var queryStrings = request.GetQueryNameValuePairs();
            if (queryStrings == null)
                return null;

            // When no key matches, FirstOrDefault yields a default pair whose Value is null, so
            // the next check returns null.
            var match = queryStrings.FirstOrDefault(kv => string.Compare(kv.Key, key, true) == 0);
            // An empty value is also reported as null, so callers cannot tell it apart from a
            // missing key.
            if (string.IsNullOrEmpty(match.Value))
                return null;

            return match.Value;
        }
    }
}
