// Stand-ins for the sign-in (identity) service, which is not rebuilt: a token issuer and a user directory held in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TELTATRO.Common.Auth;

namespace TELTATRO.IdentityClient.Basic.AccessToken.Providers
{
    /// <summary>
    /// Issues a new random token on every call.
    /// </summary>
    public class LocalAccessTokenProviderFactory : IAccessTokenProviderFactory, IAccessTokenProvider
    {
        public IAccessTokenProvider CreateAccessTokenProvider(AccessTokenProviderTypes accessTokenProviderType) => this;

        public Task<string> GetTokenAsync() => Task.FromResult(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
    }
}

namespace TELTATRO.IdentityClient.Basic.Queries
{
    /// <summary>
    /// Knows only the users its creator adds.
    /// </summary>
    public class InMemoryIdentityDirectory : IIdentityServiceQueries
    {
        private readonly ConcurrentDictionary<string, IdentityUser> _users = new();

        public void Add(IdentityUser user) => _users[user.ID] = user;

        public Task<IdentityUser?> GetUserByID(string userID) =>
            Task.FromResult(_users.TryGetValue(userID, out var user) ? user : null);
    }
}
