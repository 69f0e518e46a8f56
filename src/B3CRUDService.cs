/*
 * Reads and writes rows of named data lists in a catalog over HTTP. GetByFieldValue asks the query
 * service for rows whose field equals a value. Upsert posts one object as JSON to the write
 * service, addressed by a friendly ID. Both build a new HttpClient per call through
 * CreateApiClientWithClientCredentialsToken, which fetches a client-credentials bearer token and
 * adds a RequestedBy header. Both pass the response through
 * EnsureSuccessStatusCodeOrThrowServiceException before using it.
 */
using System.Net.Http.Headers;
using TELTATRO.Common.ErrorHandling;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.IdentityClient.Basic.AccessToken.Providers;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace TELTATRO.ETL.Core
{
    public class B3CRUDService : IB3CRUDService
    {
        private readonly ICRUDConfiguration _crudConfiguration;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IAccessTokenProviderFactory _accessTokenProviderFactory;
        public B3CRUDService(ICRUDConfiguration crudConfiguration, IHttpClientFactory httpClientFactory, IAccessTokenProviderFactory accessTokenProviderFactory)
        {
            _crudConfiguration = crudConfiguration;
            _httpClientFactory = httpClientFactory;
            _accessTokenProviderFactory = accessTokenProviderFactory;
        }
        public async Task<IEnumerable<IDictionary<string, object>>> GetByFieldValue(string dataListName, string fieldName, string value, string dataStoreName)
        {
            // Field name and value become path segments. For example, field "Code" with value "A1"
            // in list "Items" of store "Main" ends in /catalogs/Main/dataLists/Items/find/Code/A1.
            var queryUrl = $"{_crudConfiguration.QueryServiceBaseURL}/catalogs/{dataStoreName}/dataLists/{dataListName}/find/{fieldName}/{value}";

            using var client = await CreateApiClientWithClientCredentialsToken("TELTATRO.ETL");
            var response = await client.GetAsync(queryUrl);
            // The body is read before the status check, so the raw content is already in hand when
            // the check runs. It is then parsed as an array of dictionaries, one per matching row.
            var contentRaw = await response.Content.ReadAsStringAsync();
            await response.EnsureSuccessStatusCodeOrThrowServiceException();
            return JsonConvert
                        .DeserializeObject<Dictionary<string, object>[]>(contentRaw);
        }

        public async Task<bool> Upsert(string dataListName, string friendlyIDValue, string dataStoreName, object row)
        {
            // The row is flattened into a dictionary first. TypeNameHandling.Auto then writes type
            // names for nested objects whose runtime type differs from their declared type.
            IDictionary<string, object> dictionaryData = row.ToDictionary();

            using var client = await CreateApiClientWithClientCredentialsToken("TELTATRO.ETL");
            var baseURL = $"{_crudConfiguration.WriteServiceBaseURL}/catalogs/{dataStoreName}/dataLists/{dataListName}";
            var serializedData = JsonConvert.SerializeObject(dictionaryData, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Auto,
            });
            using var requestContent = new StringContent(serializedData, Encoding.UTF8, "application/json");
            var response = await client.PostAsync(baseURL + "/withFriendlyID/" + friendlyIDValue, requestContent);
            await response.EnsureSuccessStatusCodeOrThrowServiceException();
            return response.IsSuccessStatusCode;
        }

        private async Task<HttpClient> CreateApiClientWithClientCredentialsToken(string requestedBy)
        {
            var httpClient = _httpClientFactory.CreateClient();
            // Raises the client's response buffer limit to Int32.MaxValue, so large query results
            // are not cut off by the default size check.
            httpClient.MaxResponseContentBufferSize = Int32.MaxValue;

            var accessTokenProvider = _accessTokenProviderFactory.CreateAccessTokenProvider(Common.Auth.AccessTokenProviderTypes.ClientCredentialsToken);
            var accessToken = await accessTokenProvider.GetTokenAsync();

            httpClient.DefaultRequestHeaders.Authorization =  new AuthenticationHeaderValue("Bearer", accessToken);
            
            httpClient.DefaultRequestHeaders.Add("RequestedBy", requestedBy);
            return httpClient;
        }

    }

}
