// Stands in for the maker's package TELTATRO.IdentityClient, which no registry serves.
using TELTATRO.Common.Auth;

namespace TELTATRO.IdentityClient.Basic.AccessToken.Providers
{
    public interface IAccessTokenProviderFactory
    {
        IAccessTokenProvider CreateAccessTokenProvider(AccessTokenProviderTypes accessTokenProviderType);
    }

    public interface IAccessTokenProvider
    {
        Task<string> GetTokenAsync();
    }
}

namespace TELTATRO.IdentityClient.Basic.Queries
{
    public interface IIdentityServiceQueries
    {
        /// <summary>
        /// The user with this ID, or null when the identity service doesn't know it.
        /// </summary>
        Task<IdentityUser?> GetUserByID(string userID);
    }

    public class IdentityUser
    {
        public string ID { get; set; } = "";
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
    }
}
