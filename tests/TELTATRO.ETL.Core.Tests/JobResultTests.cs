using TELTATRO.ETL.Core.Alerts;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;

namespace TELTATRO.ETL.Core.Tests;

/// <summary>
/// Tests JobRunResult and the objects built from it. These cover the cap on recorded events, how
/// Finish decides success and which message it keeps, RecordCountReport formatting, how
/// JobRunReport combines several results, and the domain events created for one run. Each result
/// comes from NewResult with a fresh ID and the "Load" specification.
/// </summary>
public class JobResultTests
{
    /// <summary>
    /// The cap defaults to 40 events, more than any test here records unless it passes a smaller
    /// cap.
    /// </summary>
    private static JobRunResult NewResult(int maxAllowedJobEvents = 40) => new(Guid.NewGuid(), TestHost.Spec("Load"), maxAllowedJobEvents);

    [Fact]
    public void JobEvents_StopAtTheCapAcrossEveryKind()
    {
        // With a cap of 3, the plain event, the alert and the row-level error fill it. The later
        // error event and plain event are dropped, which shows that all kinds share one count.
        var jobRunResult = NewResult(maxAllowedJobEvents: 3);

        jobRunResult.AddJobEvent("started");
        jobRunResult.AddJobAlert(new TestAlert("alert", AlertRecipient.InternalOnly));
        jobRunResult.AddRowLevelErrorEvent("row 2 is bad", 2);
        jobRunResult.AddJobErrorEvent("dropped");
        jobRunResult.AddJobEvent("dropped too");

        Assert.Equal(new[] { "alert", "row 2 is bad", "started" }, jobRunResult.JobEvents.Select(x => x.Message).Order());
        // The row-level error is the only entry in JobErrorEvents, because the second error event
        // was dropped at the cap. It keeps its concrete type and row number.
        Assert.Equal(2, Assert.IsType<RowLevelErrorEvent>(Assert.Single(jobRunResult.JobErrorEvents)).RowNumber);
    }

    [Fact]
    public void Finish_JudgesSuccessByOverrideErrorEventsAndAnEarlierErrorMessage()
    {
        var plain = NewResult();
        // The word "error" in the message passed to this Finish call does not make the run fail.
        plain.Finish(resultMessage: "error in the message it sets now");
        var overridden = NewResult();
        overridden.AddJobErrorEvent("broken");
        // Passing true overrides the earlier error event and marks the run successful.
        overridden.Finish(true, "done anyway");
        var withErrorEvent = NewResult();
        withErrorEvent.AddJobErrorEvent("broken");
        withErrorEvent.Finish();
        // Here "An ERROR occurred" is already the ResultMessage when Finish runs, so the run
        // fails. The message is still replaced by "finished".
        var withEarlierMessage = NewResult();
        withEarlierMessage.ResultMessage = "An ERROR occurred";
        withEarlierMessage.Finish(resultMessage: "finished");

        Assert.True(plain.WasSuccessful);
        Assert.True(overridden.WasSuccessful);
        Assert.False(withErrorEvent.WasSuccessful);
        // Finish with no message leaves ResultMessage null even on failure.
        Assert.Null(withErrorEvent.ResultMessage);
        Assert.False(withEarlierMessage.WasSuccessful);
        Assert.Equal("finished", withEarlierMessage.ResultMessage);
    }

    [Fact]
    public void Finish_RecordsAFailureMessageAsAnErrorEventOnce()
    {
        var jobRunResult = NewResult();
        jobRunResult.AddJobErrorEvent("Timeout");

        // After two failing Finish calls, the error events are "Timeout" and "Disk full" only. The
        // first message is not added beside the existing "Timeout" event, and ResultMessage ends
        // as the last one given.
        jobRunResult.Finish(false, "Timeout reading file");
        jobRunResult.Finish(false, "Disk full");

        Assert.Equal(new[] { "Disk full", "Timeout" }, jobRunResult.JobErrorEvents.Select(x => x.Message).Order());
        Assert.Equal("Disk full", jobRunResult.ResultMessage);
    }

    [Fact]
    public void Finish_TakesTheRecordCountReportAsTheMessageWhenNoneIsGiven()
    {
        var jobRunResult = NewResult();

        // With no message given, ResultMessage becomes the report's text. The constructor's count
        // of 12 appears as both the in and out counts.
        jobRunResult.Finish(recordCountReport: new RecordCountReport("Orders", "Sales", 12));

        Assert.Equal("COUNT for Orders (12) --> Sales (12)", jobRunResult.ResultMessage);
        Assert.True(jobRunResult.WasSuccessful);
    }

    [Fact]
    public void RecordCountReport_ShowsTheTargetOnlyWhenThereIsOne()
    {
        var toTarget = new RecordCountReport("Orders", "Sales");
        toTarget.AddToInCount(12);
        toTarget.AddToOutCount(11);

        Assert.Equal("COUNT for Orders (12) --> Sales (11)", toTarget.ToString());
        // A source with no target prints "COUNT for source: (n)", and a bare count prints "COUNT:
        // (n)".
        Assert.Equal("COUNT for Orders: (12)", new RecordCountReport("Orders", 12).ToString());
        Assert.Equal("COUNT: (5)", new RecordCountReport(5).ToString());
    }

    [Fact]
    public void JobRunReport_SucceedsOnlyWhenEveryResultDid()
    {
        var failed = NewResult();
        failed.Finish(false, "first failure");
        var succeeded = NewResult();
        succeeded.Finish(true);
        var noResults = new JobRunReport(TestHost.Spec("Load"), Guid.NewGuid(), Guid.NewGuid(), null);
        var emptyResults = new JobRunReport(TestHost.Spec("Load"), Guid.NewGuid(), Guid.NewGuid(), null);
        var mixed = new JobRunReport(TestHost.Spec("Load"), Guid.NewGuid(), Guid.NewGuid(), null);

        // A null result list makes the report unsuccessful, while an empty list makes it
        // successful. A mix of results fails if any one failed and takes that failure's message as
        // ErrorMessage.
        noResults.Finish(null, 0);
        emptyResults.Finish([], 0);
        mixed.Finish([succeeded, failed], 2);

        Assert.False(noResults.WasSuccessful);
        Assert.True(emptyResults.WasSuccessful);
        Assert.False(mixed.WasSuccessful);
        Assert.Equal("first failure", mixed.ErrorMessage);
        Assert.StartsWith("FAILED Report Finished 'Load'", mixed.ToString());
    }

    [Fact]
    public void DomainEvents_DescribeOneRunUnderItsInstanceID()
    {
        var jobSpecificationForRunning = TestHost.Spec("Load");
        var jobRunResult = NewResult();

        var started = JobProcessingStarted.CreateFromJobSpecification(jobSpecificationForRunning);
        var progress = ProgressReported.CreateFromJobSpecification(jobSpecificationForRunning, 250, 1000);
        var finished = JobProcessingFinished.CreateFromJobSpecificationAndRunResult(jobSpecificationForRunning, jobRunResult);

        // 250 of 1000 gives 25.0 percent. A total of 0 gives 0.0 rather than a division error.
        Assert.Equal(25.0, progress.PercentComplete);
        Assert.Equal(0.0, ProgressReported.CreateFromJobSpecification(jobSpecificationForRunning, 5, 0).PercentComplete);
        // All three events use the run's InstanceID as their aggregate ID, which ties them to one
        // run.
        Assert.All(new[] { started.AggregateID, progress.AggregateID, finished.AggregateID }, id => Assert.Equal(jobSpecificationForRunning.InstanceID, id));
        Assert.Equal(("T1", "Load"), (started.TenantCode, started.ProcessingArea));
        Assert.Same(jobRunResult, finished.JobRunResult);
    }
}
