// Stands in for the maker's package TELTATRO.Common (namespaces TELTATRO.Common.ErrorHandling(.Exceptions)), which no registry serves.
namespace TELTATRO.Common.ErrorHandling
{
    public static class HttpResponseMessageExtensions
    {
        /// <summary>
        /// Does nothing for a success status; otherwise throws with the request, the status and the
        /// response body.
        /// </summary>
        public static async Task EnsureSuccessStatusCodeOrThrowServiceException(this HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            var body = await response.Content.ReadAsStringAsync();
            throw new HttpRequestException(
                $"Service call {response.RequestMessage?.Method} {response.RequestMessage?.RequestUri} failed with {(int)response.StatusCode} {response.ReasonPhrase}: {body}",
                null, response.StatusCode);
        }
    }
}

namespace TELTATRO.Common.ErrorHandling.Exceptions
{
    /// <summary>
    /// An error told in words a user can act on: what went wrong and how to resolve it.
    /// </summary>
    public class SimpleFriendlyException : Exception
    {
        public string Resolution { get; }
        public string? Details { get; }
        public IDictionary<string, object> Properties { get; }

        public SimpleFriendlyException(string message, string resolution, string? details = null, IDictionary<string, object>? properties = null)
            : base(message)
        {
            Resolution = resolution;
            Details = details;
            Properties = properties ?? new Dictionary<string, object>();
        }
    }
}
