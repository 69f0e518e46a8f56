/*
 * Tests ETL configuration. PopulateJobConfigurationsFrom fills in job specifications from the job
 * assembly, and Validate rejects bad configurations. Job specification strings are parsed into a
 * name and args, and a child specification inherits run settings from a parent. Validate must run
 * after population, because an empty JobSpecification dictionary fails it.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Tests;

public class ConfigurationTests
{
    [Fact]
    public void PopulateJobConfigurationsFrom_AddsEachJobTypeNotYetConfigured_WithEitherLogger()
    {
        // An entry already configured under EchoJob must survive population as the same instance,
        // not be replaced by a default.
        var configured = new JobSpecification { JobName = nameof(EchoJob), TenantCode = "T9" };
        var withLogger = new ETLConfiguration { EnvironmentName = "Test" };
        withLogger.JobSpecification[nameof(EchoJob)] = configured;
        var withErrorLogger = new ETLConfiguration { EnvironmentName = "Test" };

        // Population is run once with an ILogger and once with an IErrorLogger, and both must add
        // the same set of job names.
        withLogger.PopulateJobConfigurationsFrom(TestHost.JobAssembly, NullLogger.Instance);
        withErrorLogger.PopulateJobConfigurationsFrom(TestHost.JobAssembly, new ConsoleErrorLogger(TextWriter.Null));

        // These are the four job types exported by the test job assembly, listed in sorted order
        // to match the Order() calls.
        string[] jobNames = [nameof(EchoJob), nameof(EventSourcedTestJob), nameof(FailingJob), nameof(ParallelTestJob)];
        Assert.Equal(jobNames, withLogger.JobSpecification.Keys.Order());
        Assert.Equal(jobNames, withErrorLogger.JobSpecification.Keys.Order());
        Assert.Same(configured, withLogger.JobSpecification[nameof(EchoJob)]);
        Assert.Equal(nameof(ParallelTestJob), withErrorLogger.JobSpecification[nameof(ParallelTestJob)].JobName);
        withErrorLogger.Validate();
    }

    [Fact]
    public void Validate_RefusesABlankEnvironmentOrNoJobs()
    {
        var blankEnvironment = TestHost.Configure();
        blankEnvironment.EnvironmentName = " ";
        var noJobs = new ETLConfiguration { EnvironmentName = "Test" };

        // Assert.Throws requires the exact type Exception. A whitespace-only environment name
        // counts as not configured.
        Assert.Equal("Environment name is not configured", Assert.Throws<Exception>(blankEnvironment.Validate).Message);
        Assert.Equal("There are no job configurations", Assert.Throws<Exception>(noJobs.Validate).Message);
    }

    [Fact]
    public void FromJobSpecificationString_SplitsTheNameFromItsArgs()
    {
        // The string is split on '|': the first part is the name and the rest are args. "Load"
        // alone leaves Args null, while "Load|" gives a single empty arg.
        var withArgs = JobSpecificationBuilder.FromJobSpecificationString("Load|a.csv|b");
        var nameOnly = JobSpecificationBuilder.FromJobSpecificationString("Load");

        Assert.Equal("Load", withArgs.JobName);
        Assert.Equal(new[] { "a.csv", "b" }, withArgs.Args);
        Assert.Equal("Load", nameOnly.JobName);
        Assert.Null(nameOnly.Args);
        Assert.Equal(new[] { "" }, JobSpecificationBuilder.FromJobSpecificationString("Load|").Args);
    }

    /// <summary>
    /// "Child|" parses to one empty arg, yet the parent's arg is still used, so an empty arg is
    /// treated like no args. A real arg of the child's own wins.
    /// </summary>
    [Theory]
    [InlineData("Child", "parent-arg")]
    [InlineData("Child|", "parent-arg")]
    [InlineData("Child|own-arg", "own-arg")]
    public void AddRunningConfigurationFromParent_TakesTheParentsRunSettingsAndItsArgsWhenTheChildHasNone(string childSpecificationString, string expectedArg)
    {
        var parent = new JobSpecification { JobName = "Parent", TenantCode = "T1", DataStoreName = "store", Args = ["parent-arg"] }
            .AddRunningConfigurationFromParts(Guid.NewGuid(), "connection-1", "connection-2");
        parent.DeleteRecordsFirstBeforeInsert = true;
        var child = JobSpecificationBuilder.FromJobSpecificationString(childSpecificationString);
        child.DataStoreName = "own-store";
        child.SecondaryDataStoreName = "own-secondary";

        // The child keeps its own SecondaryDataStoreName, but its DataStoreName is replaced by the
        // parent's "store". It also takes the parent's tenant, instance ID, delete-first flag and
        // both connection strings.
        var childForRunning = child.AddRunningConfigurationFromParentJobSpecificationForRunning(parent);

        Assert.Equal(("Child", "T1", "store", "own-secondary"), (childForRunning.JobName, childForRunning.TenantCode, childForRunning.DataStoreName, childForRunning.SecondaryDataStoreName));
        Assert.Equal(new[] { expectedArg }, childForRunning.Args);
        Assert.Equal((parent.InstanceID, true), (childForRunning.InstanceID, childForRunning.DeleteRecordsFirstBeforeInsert));
        Assert.Equal(("connection-1", "connection-2"), (childForRunning.ConnectionString1, childForRunning.ConnectionString2));
    }

    [Fact]
    public void AddCRUDServiceConfiguration_SetsItOnTheSameSpecification()
    {
        var specification = TestHost.Spec("Load");
        var crudConfiguration = new CRUDConfiguration { QueryServiceBaseURL = "http://127.0.0.1:1/query" };

        // The method sets the configuration and returns the same specification, so calls can be
        // chained.
        Assert.Same(specification, specification.AddCRUDServiceConfiguration(crudConfiguration));
        Assert.Same(crudConfiguration, specification.CRUDConfiguration);
    }
}
