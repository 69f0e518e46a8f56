/*
 * Checks how RunSingleJob commands are built from a loosely typed dictionary and from a
 * JobSpecification. The dictionary tests show which value types each key accepts, the defaults
 * used for absent or unreadable keys, and the error raised when the job name is missing.
 */
using Newtonsoft.Json;
using TELTATRO.ETL.Core.Domain.Commands;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Tests;

public class RunSingleJobTests
{
    [Fact]
    public void FromDictionary_ReadsTheCommandAndParsesJobArgs()
    {
        var instanceID = Guid.NewGuid();
        var correlationID = Guid.NewGuid();

        // The values arrive in mixed forms: the instance ID as a string, the correlation ID as a
        // Guid, the flag as the string "True", the offset as a long and the job args as a JSON
        // array string. Each assertion below shows that one of them was converted.
        var command = RunSingleJob.FromDictionary(new Dictionary<string, object>
        {
            ["JobName"] = "LoadCustomers",
            ["JobInstanceID"] = instanceID.ToString(),
            ["CorrelationID"] = correlationID,
            ["TenantCode"] = "T1",
            ["DeleteRecordsFirstBeforeInsert"] = "True",
            ["StartOffsetDays"] = 3L,
            ["JobArgs"] = JsonConvert.SerializeObject(new[] { "a.csv", "b" })
        });

        Assert.Equal(instanceID, command.JobInstanceID);
        Assert.Equal(correlationID, command.CorrelationID);
        Assert.Equal("LoadCustomers", command.JobName);
        Assert.Equal("T1", command.TenantCode);
        Assert.True(command.DeleteRecordsFirstBeforeInsert);
        Assert.Equal(3, command.StartOffsetDays);
        // No EndOffsetDays key is given, so null here means that an absent offset stays unset
        // rather than becoming zero.
        Assert.Null(command.EndOffsetDays);
        Assert.Equal(new[] { "a.csv", "b" }, command.JobArgs);
    }

    [Fact]
    public void FromDictionary_GivesANewInstanceIDAndNoArgsWhenAbsent_AndRefusesAMissingJobName()
    {
        // "not-a-guid" cannot be parsed, yet the command still gets a fresh non-empty instance ID
        // instead of failing.
        var command = RunSingleJob.FromDictionary(new Dictionary<string, object> { ["JobName"] = "Load", ["JobInstanceID"] = "not-a-guid" });

        Assert.NotEqual(Guid.Empty, command.JobInstanceID);
        // A missing correlation ID falls back to Guid.Empty, a missing flag to false and missing
        // JobArgs to an empty array rather than null.
        Assert.Equal(Guid.Empty, command.CorrelationID);
        Assert.False(command.DeleteRecordsFirstBeforeInsert);
        Assert.Empty(command.JobArgs);

        var error = Assert.Throws<ArgumentException>(() => RunSingleJob.FromDictionary(new Dictionary<string, object> { ["TenantCode"] = "T1" }));
        // The message contains the input dictionary serialized as JSON, so the offending keys can
        // be read from the error.
        Assert.Contains("\"TenantCode\":\"T1\"", error.Message);
    }

    [Fact]
    public void FromJobSpecification_TakesTheSpecificationOrTheOverridingArgs()
    {
        var specification = new JobSpecification { JobName = "Load", TenantCode = "T1", DataStoreName = "store", Args = ["spec"] };
        var correlationID = Guid.NewGuid();

        var fromSpecification = RunSingleJob.FromJobSpecification(specification, correlationID);
        var overridden = RunSingleJob.FromJobSpecification(specification, correlationID, ["override"]);

        Assert.Equal(("Load", "T1", "store", correlationID), (fromSpecification.JobName, fromSpecification.TenantCode, fromSpecification.DataStoreName, fromSpecification.CorrelationID));
        Assert.Equal(new[] { "spec" }, fromSpecification.JobArgs);
        Assert.Equal(new[] { "override" }, overridden.JobArgs);
        // Each call draws its own instance ID, even when both calls use the same specification and
        // correlation ID.
        Assert.NotEqual(fromSpecification.JobInstanceID, overridden.JobInstanceID);
    }
}
