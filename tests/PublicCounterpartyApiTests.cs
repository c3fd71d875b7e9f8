/*
 * Tests the public counterparty API in memory, running the site's own Web API configuration from
 * the API-key handler through to the controller. The constructor stores a new account with an
 * encrypted API key and points an HttpClient at an in-process HttpServer. Send and Body are
 * helpers that attach the key header, optionally send a JSON body and block until the response
 * text arrives. The tests check refusals for a missing key, a wrong key and markup, then a full
 * create, read, update and list cycle, refused storage writes and XML escaping in the detail view.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Http;
using Cyvivik.eContracts365.SPWeb;
using Cyvivik.eContracts365.TableEntities;
using Microsoft.IdentityModel.S2S.Protocols.OAuth2;
using Xunit;

namespace Cyvivik.eContracts365.Tests
{
    /// <summary>The public counterparty API (/api/counterparty) through Web API as the site runs it: the API-key handler, then the controller.</summary>
    public class PublicCounterpartyApiTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test gets its own
        /// account GUID and its data never mixes with another test's.
        /// </summary>
        private readonly string account = Guid.NewGuid().ToString();
        private readonly string key;
        private readonly HttpClient client;

        public PublicCounterpartyApiTests()
        {
            var manager = new AccountManager.AccountManager();
            // The key encrypts the account id, a "~" and a random suffix. The wrong-key test
            // encrypts the same account with a different suffix and expects a refusal, so only
            // this exact stored key is accepted.
            key = manager.Encrypt(account + "~" + Guid.NewGuid().ToString("N"));
            manager.AddAccount(new AccountsEntity { PartitionKey = account, RowKey = account, HostURL = "https://t" + account + ".sharepoint.com/sites/contracts", ClientID = TokenServiceStandIn.ClientId, ClientSecret = TokenServiceStandIn.ClientSecret, ApiKey = key, CurrentVersionDate = DateTime.UtcNow, Created = DateTime.UtcNow, Modified = DateTime.UtcNow });
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            // HttpServer is used directly with no host startup, so the configuration has to be
            // initialized here before the first request.
            config.EnsureInitialized();
            // An HttpServer used as the client's handler runs the whole pipeline in memory with no
            // socket. The base address already holds the route, so each query only adds "?..." or
            // "/Detail...".
            client = new HttpClient(new HttpServer(config)) { BaseAddress = new Uri("http://127.0.0.1/api/counterparty") };
        }

        private HttpResponseMessage Send(HttpMethod method, string query, string json = null, string apiKey = null)
        {
            // The query is joined to the base address as plain text, so it must begin with "?" or
            // "/", or be empty.
            var request = new HttpRequestMessage(method, client.BaseAddress + query);
            // When no apiKey is passed, the account's real key is sent.
            request.Headers.Add("eContracts-ApiKey", apiKey ?? key);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            return client.SendAsync(request).Result;
        }

        private static string Body(HttpResponseMessage response) => response.Content.ReadAsStringAsync().Result;

        [Fact]
        public void RequestsWithoutTheAccountsKeyOrWithMarkupAreRefused()
        {
            // GetAsync sends the request with no key header at all, which is refused with a
            // different message from the one for a wrong key.
            HttpResponseMessage noKey = client.GetAsync(client.BaseAddress).Result;
            Assert.Equal(HttpStatusCode.BadRequest, noKey.StatusCode);
            Assert.Equal("Missing Authorization-Token", Body(noKey));

            HttpResponseMessage wrongKey = Send(HttpMethod.Get, "", apiKey: new AccountManager.AccountManager().Encrypt(account + "~other"));
            Assert.Equal(HttpStatusCode.BadRequest, wrongKey.StatusCode);
            Assert.Equal("Invalid Authorization-Token", Body(wrongKey));

            // The key is valid here, so the refusal comes only from the markup in the posted name.
            HttpResponseMessage markup = Send(HttpMethod.Post, "", "{\"CounterpartyName\":\"<script>alert(1)</script>\"}");
            Assert.Equal("Invalid Input", Body(markup));

            // A refused request never reaches the controller, so it stores nothing
            Assert.Equal("Invalid Authorization-Token", Body(Send(HttpMethod.Post, "", "{\"CounterpartyName\":\"Acme\",\"Status\":\"Active\"}", new AccountManager.AccountManager().Encrypt(account + "~other"))));
            // Only the POST refused above could have created an Active counterparty, so a 404 for
            // the Active list shows nothing was stored.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "?status=Active").StatusCode);
        }

        [Fact]
        public void MarkupIsRefusedWhateverTheRestrictionHeaderSays()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, client.BaseAddress) { Content = new StringContent("{\"CounterpartyName\":\"<b>Acme</b>\"}", Encoding.UTF8, "application/json") };
            request.Headers.Add("eContracts-ApiKey", key);
            // A restriction header of "No" does not turn off the markup check.
            request.Headers.Add("eContracts-RestrictionHeader", "No");
            Assert.Equal("Invalid Input", Body(client.SendAsync(request).Result));
        }

        [Fact]
        public void ACounterpartyIsCreatedReadUpdatedAndListedByStatusAndType()
        {
            // A name that holds only a space counts as empty.
            Assert.Contains("Counterparty name cannot be empty", Body(Send(HttpMethod.Post, "", "{\"CounterpartyName\":\" \"}")));

            HttpResponseMessage created = Send(HttpMethod.Post, "", "{\"CounterpartyName\":\"Acme\",\"Status\":\"Active\",\"CounterpartyType\":\"Vendor\"}");
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            // The new id comes back as a JSON string, so the surrounding quotes are trimmed before
            // it is put in a query.
            string id = Body(created).Trim('"');
            // The detail endpoint answers in XML, while the status and type lists further down
            // answer in JSON.
            Assert.Contains("<CounterpartyName>Acme</CounterpartyName>", Body(Send(HttpMethod.Get, "/Detail?counterpartyid=" + id)));

            Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Put, "?counterpartyid=" + id, "{\"CounterpartyName\":\"Acme Ltd\",\"Status\":\"Inactive\"}").StatusCode);
            Assert.Contains("<CounterpartyName>Acme Ltd</CounterpartyName><Status>Inactive</Status>", Body(Send(HttpMethod.Get, "/Detail?counterpartyid=" + id)));

            Assert.Contains("\"RowKey\":\"" + id + "\"", Body(Send(HttpMethod.Get, "?status=Inactive")));
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "?status=Active").StatusCode);
            Assert.Contains("\"CounterpartyName\":\"Acme Ltd\"", Body(Send(HttpMethod.Get, "?counterpartytype=Vendor")));
        }

        [Fact]
        public void ACounterpartyThatStorageRefusesIsNotAnsweredAsCreatedOrUpdated()
        {
            string notes = new string('a', 40000); // longer than a table property may be
            // A failed insert is answered with 417 ExpectationFailed, not 200.
            Assert.Equal(HttpStatusCode.ExpectationFailed, Send(HttpMethod.Post, "", "{\"CounterpartyName\":\"Acme\",\"Notes\":\"" + notes + "\"}").StatusCode);
            string id = Body(Send(HttpMethod.Post, "", "{\"CounterpartyName\":\"Acme\"}")).Trim('"');
            var contract = new IContractsEntity { { "ContractTitle", "Supply" }, { "ContractType", "NDA" }, { "BusinessArea", "Sales" }, { "ContractArea", "EMEA" }, { "Counterparty", "Acme" }, { "CreatedBy", "Bea" }, { "ModifiedBy", "Bea" }, { "Created", DateTime.UtcNow } };
            Assert.False(new ContractManager.ContractManager().CreateContract(account, contract));
            // An update that storage refuses is also answered with 417.
            Assert.Equal(HttpStatusCode.ExpectationFailed, Send(HttpMethod.Put, "?counterpartyid=" + id, "{\"CounterpartyName\":\"Acme Ltd\",\"Notes\":\"" + notes + "\"}").StatusCode);
            // After the refused rename, the assertion expects exactly one contract still filed
            // under the original counterparty name.
            Assert.Single(new ContractManager.ContractManager().GetContractsByCounterpartyAll(account, "Acme"));
        }

        [Fact]
        public void TheDetailEscapesItsValues()
        {
            string id = Body(Send(HttpMethod.Post, "", "{\"CounterpartyName\":\"Smith & Sons\"}")).Trim('"');
            // A "&" in a stored name comes back as "&amp;" in the XML detail.
            Assert.Contains("<CounterpartyName>Smith &amp; Sons</CounterpartyName>", Body(Send(HttpMethod.Get, "/Detail?counterpartyid=" + id)));
        }
    }
}
