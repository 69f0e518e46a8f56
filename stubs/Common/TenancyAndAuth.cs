// Stands in for the maker's package TELTATRO.Common (namespaces TELTATRO.Common.Tenancy and .Auth), which no registry serves.
namespace TELTATRO.Common.Tenancy
{
    /// <summary>
    /// Where a tenant's data store is reached.
    /// </summary>
    public class DataStoreConfiguration
    {
        public string? ConnectionString { get; set; }
    }
}

namespace TELTATRO.Common.Auth
{
    public enum AccessTokenProviderTypes
    {
        ClientCredentialsToken
    }
}
