/*
 * Four example jobs, one for each job kind the library runs. The extract job writes its numeric
 * arguments to a temporary file and returns that file's path. The load job reads a file back,
 * alerts on each negative number and deletes the file. The parallel job adds one argument per run
 * into a shared total. The event-sourced job returns its progress as domain events. Each job
 * builds its result from the JobSpecificationForRunning it is given and logs under that
 * specification's tenant code.
 */
using TELTATRO.Common.Logging;
using TELTATRO.CQRS.Core.Base;
using TELTATRO.ETL.Core.Alerts;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Events;
using TELTATRO.ETL.Core.Domain.Model;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;

namespace TELTATRO.ETL.Core.Example;

/// <summary>
/// Extract: writes the numbers given as arguments to a file, one per line, and returns the file's
/// path as its result message. An argument that is not a number fails the job.
/// </summary>
public class ExtractNumbers(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IJob
{
    public string ShortCode => "EXTRACT";

    public JobRunResult Run()
    {
        var result = new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning);
        var numbers = jobSpecificationForRunning.Args ?? [];
        // int.TryParse with default styles accepts a sign and surrounding spaces, so "-4" and " 7"
        // pass while "1.5" or "" fails the job. Only the first bad argument is named in the
        // message.
        var notANumber = numbers.FirstOrDefault(x => !int.TryParse(x, out _));
        if (notANumber != null)
        {
            result.Finish(false, $"'{notANumber}' is not a number");
            return result;
        }

        // This is reached only once every argument has parsed. GetTempFileName creates an empty
        // file, which WriteAllLines then fills with the arguments exactly as given.
        var outputFile = Path.GetTempFileName();
        File.WriteAllLines(outputFile, numbers);
        errorLogger.AddToSystemLog($"Extracted {numbers.Length} numbers to {outputFile}", LogMetaData.Create(jobSpecificationForRunning.TenantCode));
        result.Finish(resultMessage: outputFile, recordCountReport: new RecordCountReport("arguments", outputFile, numbers.Length));
        return result;
    }
}

/// <summary>
/// Load: reads the file named by its last argument, counts its rows and alerts on each negative
/// number.
/// </summary>
public class LoadNumbers(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IJob
{
    public string ShortCode => "LOAD";

    public JobRunResult Run()
    {
        var result = new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning);
        // Args must be non-null and non-empty here, or Last throws. Any earlier arguments are
        // ignored.
        var inputFile = jobSpecificationForRunning.Args.Last();
        var recordCountReport = new RecordCountReport(inputFile, "numbers");

        foreach (var number in File.ReadAllLines(inputFile).Select(int.Parse))
        {
            recordCountReport.AddToInCount(1);
            if (number < 0)
                result.AddJobAlert(new NegativeNumberAlert(number));
            recordCountReport.AddToOutCount(1);
        }

        File.Delete(inputFile);
        errorLogger.AddToSystemLog($"Loaded {recordCountReport.OutRowCount} numbers from {inputFile}", LogMetaData.Create(jobSpecificationForRunning.TenantCode));
        result.Finish(recordCountReport: recordCountReport);
        return result;
    }
}

/// <summary>
/// Added once for each negative number LoadNumbers reads; for -1 its text is "Negative number
/// loaded: -1". It is addressed to AlertRecipient.AnyUserWithEmail.
/// </summary>
public class NegativeNumberAlert(int number) : AlertType
{
    public override string AlertText => $"Negative number loaded: {number}";
    public override AlertRecipient AlertRecipient => AlertRecipient.AnyUserWithEmail;
}

/// <summary>
/// Parallel: one run per argument, each counting one number into the sum it reports when all
/// runs are over.
/// </summary>
public class SumNumbersInParallel(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IParallelJob
{
    /// <summary>
    /// Total shared by every run of one instance. It is reset by InitializeBeforeAllRuns and logged
    /// by FinalizeAfterAllRuns.
    /// </summary>
    private int _sum;

    public string ShortCode => "SUM";

    public Guid CorrelationID { get; } = Guid.NewGuid();

    public IEnumerable<string> GetIteratorValues() => jobSpecificationForRunning.Args ?? [];

    public void InitializeBeforeAllRuns() => _sum = 0;

    public JobRunResult Run(string iteratorValue)
    {
        var result = new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning);
        if (!int.TryParse(iteratorValue, out var number))
        {
            result.Finish(false, $"'{iteratorValue}' is not a number");
            return result;
        }

        // Interlocked keeps concurrent runs from losing additions, and an overflow wraps rather
        // than throws. For arguments 2, 5 and x, the sum ends at 7 and the x run fails.
        Interlocked.Add(ref _sum, number);
        result.Finish(recordCountReport: new RecordCountReport(iteratorValue, 1));
        return result;
    }

    public void FinalizeAfterAllRuns(bool wasSuccessful) =>
        errorLogger.AddToSystemLog($"{nameof(SumNumbersInParallel)} finished: wasSuccessful={wasSuccessful}, sum={_sum}", LogMetaData.Create(jobSpecificationForRunning.TenantCode));
}

/// <summary>
/// Event-sourced: reports its start, its progress over each argument and its finish.
/// </summary>
public class CountNumbersWithEvents(JobSpecificationForRunning jobSpecificationForRunning, IErrorLogger errorLogger) : IJobEventSourced
{
    public string ShortCode => "COUNT";

    public IEnumerable<DomainEvent> Run()
    {
        var numbers = jobSpecificationForRunning.Args ?? [];
        var events = new List<DomainEvent> { JobProcessingStarted.CreateFromJobSpecification(jobSpecificationForRunning) };
        // Arguments are counted, not parsed. For three arguments the progress events report 1/3,
        // 2/3 and 3/3; with none, only the start and finish events are returned.
        for (var i = 0; i < numbers.Length; i++)
            events.Add(ProgressReported.CreateFromJobSpecification(jobSpecificationForRunning, i + 1, numbers.Length));

        var result = new JobRunResult(jobSpecificationForRunning.InstanceID, jobSpecificationForRunning);
        result.Finish(recordCountReport: new RecordCountReport("arguments", numbers.Length));
        events.Add(JobProcessingFinished.CreateFromJobSpecificationAndRunResult(jobSpecificationForRunning, result));
        return events;
    }
}
