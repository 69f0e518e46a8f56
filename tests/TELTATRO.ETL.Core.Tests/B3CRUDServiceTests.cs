/*
 * Tests B3CRUDService against a local stub data-list server. Upserts keyed by ID must be found
 * again by field value within one data store only, and a non-success HTTP response must surface as
 * an HttpRequestException carrying its status and message.
 */
using System.Net;

namespace TELTATRO.ETL.Core.Tests;

public class B3CRUDServiceTests
{
    [Fact]
    public async Task Upsert_WritesRowsThatGetByFieldValueFindsAgain()
    {
        var (server, b3CRUDService) = TestHost.StartDataListService();
        using var _ = server;

        // The service accepts both an anonymous object and a dictionary as the row. Upserting "c1"
        // again replaces its City, so the later London lookup finds nothing.
        Assert.True(await b3CRUDService.Upsert("Customer", "c1", "store", new { Name = "Ada", City = "London" }));
        Assert.True(await b3CRUDService.Upsert("Customer", "c2", "store", new Dictionary<string, object> { ["Name"] = "Bob", ["City"] = "Paris" }));
        Assert.True(await b3CRUDService.Upsert("Customer", "c1", "store", new { Name = "Ada", City = "Paris" }));

        var inParis = (await b3CRUDService.GetByFieldValue("Customer", "City", "Paris", "store")).ToArray();

        Assert.Equal(new object[] { "Ada", "Bob" }, inParis.Select(row => row["Name"]).Order());
        Assert.Empty(await b3CRUDService.GetByFieldValue("Customer", "City", "London", "store"));
        // Rows are scoped to the store named in the upsert, so the same query against another
        // store is empty.
        Assert.Empty(await b3CRUDService.GetByFieldValue("Customer", "City", "Paris", "other-store"));
    }

    [Fact]
    public async Task AFailingResponse_Throws()
    {
        // Pointing the query at a route the stub does not serve makes it answer 404.
        var (server, b3CRUDService) = TestHost.StartDataListService(queryPath: "/no-such-path");
        using var _ = server;

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => b3CRUDService.GetByFieldValue("Customer", "City", "Paris", "store"));

        Assert.Equal(HttpStatusCode.NotFound, error.StatusCode);
        Assert.Contains("No route for GET", error.Message);
    }
}
