/*
 * Tests JobRunReportJsonConverter. A report written with the converter must read back with the
 * same values. A bad field must not throw but must be named in ErrorMessage. A "$type" on an event
 * may only name a type from the model assembly.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TELTATRO.ETL.Core.Converters;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Tests;

public class JobRunReportJsonConverterTests
{
    private static readonly JobRunReportJsonConverter Converter = new();

    /// <summary>
    /// Builds a report with one result carrying a row-level error on row 7, a record count of 12, a
    /// message ID and a tag. It is written with the converter and returned as a JObject so tests
    /// can tamper with single fields.
    /// </summary>
    private static JObject WrittenReport()
    {
        var jobSpecification = TestHost.Spec("Load", "a.csv");
        var jobRunResult = new JobRunResult(jobSpecification.InstanceID, jobSpecification);
        jobRunResult.AddRowLevelErrorEvent("bad row", 7, "a.csv");
        jobRunResult.Finish(recordCountReport: new RecordCountReport("a.csv", "Customers", 12));
        var report = new JobRunReport(jobSpecification, Guid.NewGuid(), jobSpecification.InstanceID, "message-1", ["nightly"]);
        report.Finish([jobRunResult], 1);
        return JObject.Parse(JsonConvert.SerializeObject(report, Converter));
    }

    private static JobRunReport Read(JObject json) => JsonConvert.DeserializeObject<JobRunReport>(json.ToString(), Converter)!;

    [Fact]
    public void AWrittenReport_IsReadBack()
    {
        var json = WrittenReport();

        var report = Read(json);

        Assert.Equal((Guid)json["CorrelationID"]!, report.CorrelationID);
        Assert.Equal((Guid)json["JobInstanceID"]!, report.JobInstanceID);
        Assert.Equal(("Load", "message-1", "nightly"), (report.JobSpecification.JobName, report.ServiceBusMessageID, report.Tags.Single()));
        // The elapsed time is compared as text, as written in the JSON.
        Assert.Equal(json["TimeElapsedAtFinish"]!.Value<string>(), report.TimeElapsedAtFinish.ToString());
        Assert.Equal(100, report.PercentComplete);
        var jobRunResult = Assert.Single(report.JobRunResults);
        Assert.False(jobRunResult.WasSuccessful);
        Assert.Equal("bad row", Assert.Single(jobRunResult.JobEvents).Message);
        Assert.Equal(12, Assert.Single(jobRunResult.RecordCountReports).OutRowCount);
        Assert.Equal(json["ErrorMessage"]!.Value<string>(), report.ErrorMessage);
    }

    /// <summary>
    /// Each bad value is read without an exception. The converter records it in ErrorMessage under
    /// a fixed prefix and still reads the other fields, such as JobInstanceID.
    /// </summary>
    [Theory]
    [InlineData("CorrelationID", "not-a-guid", "ERROR deserializing 'CorrelationID'")]
    [InlineData("TimeElapsedAtFinish", "soon", "ERROR deserializing 'TimeElapsedAtFinish'")]
    [InlineData("PercentComplete", "half", "ERROR deserializing 'PercentComplete'")]
    [InlineData("StartTime", "someday", "ERROR deserializing 'StartTime'")]
    public void ABadField_IsNamedInErrorMessage(string field, string badValue, string expectedError)
    {
        var json = WrittenReport();
        json[field] = badValue;

        var report = Read(json);

        Assert.StartsWith("ERROR in JobRunReportJsonConverter!", report.ErrorMessage);
        Assert.Contains(expectedError, report.ErrorMessage);
        Assert.Equal((Guid)json["JobInstanceID"]!, report.JobInstanceID);
    }

    /// <summary>
    /// The refused names are a framework type, a model type name without its assembly, and a type
    /// that does not exist in the model assembly. In each case JobRunResults is left null.
    /// </summary>
    [Theory]
    [InlineData("System.IO.FileInfo, System.IO.FileSystem")]
    [InlineData("TELTATRO.ETL.Core.Domain.Model.JobEvent")]
    [InlineData("TELTATRO.ETL.Core.Domain.Model.NoSuchEvent, TELTATRO.ETL.Core")]
    public void ATypeNameOutsideTheModelAssembly_IsRefused(string typeName)
    {
        var json = WrittenReport();
        ((JObject)json["JobRunResults"]![0]!["JobEvents"]![0]!).AddFirst(new JProperty("$type", typeName));

        var report = Read(json);

        Assert.Null(report.JobRunResults);
        Assert.Contains($"ERROR deserializing 'JobRunResults': Type '{typeName}' is not allowed in 'JobRunResults'.", report.ErrorMessage);
    }

    /// <summary>
    /// An assembly-qualified model type is accepted, and the event is restored as a
    /// RowLevelErrorEvent with its row number 7.
    /// </summary>
    [Fact]
    public void AModelTypeName_GivesTheEventsOwnType()
    {
        var json = WrittenReport();
        ((JObject)json["JobRunResults"]![0]!["JobEvents"]![0]!).AddFirst(new JProperty("$type", "TELTATRO.ETL.Core.Domain.Model.RowLevelErrorEvent, TELTATRO.ETL.Core"));

        var report = Read(json);

        Assert.Equal(7, Assert.IsType<RowLevelErrorEvent>(Assert.Single(Assert.Single(report.JobRunResults).JobEvents)).RowNumber);
    }
}
