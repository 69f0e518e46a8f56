/*
 * Creates a job instance by matching the requested job name against the simple type names exported
 * by each cached assembly. The matched type is built through a constructor that takes the running
 * specification and the error logger. The first assembly with a matching name decides the outcome.
 * Either the type is created under the first interface it satisfies, or an exception is thrown
 * without searching further assemblies.
 */
using System.Reflection;
using TELTATRO.Common.Logging;
using TELTATRO.ETL.Core.Configuration;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
namespace TELTATRO.ETL.Core;
public class JobFactory
{
    private readonly IDictionary<string, Assembly> _jobAssemblies;
    private readonly IErrorLogger _errorLogger;
    public JobFactory(IDictionary<string, Assembly> jobAssemblies, IErrorLogger errorLogger)
    {
        _jobAssemblies = jobAssemblies;
        _errorLogger = errorLogger;
    }

    public IJobBase GetJob(JobSpecificationForRunning jobSpecificationForRunning)
    {
        IJobBase job = null;

        foreach (var (assemblyName, assembly) in _jobAssemblies)
        {
            // SingleOrDefault throws if one assembly exports two types with the same simple name
            // in different namespaces.
            var foundJobType = assembly.ExportedTypes.SingleOrDefault(t => t.Name == jobSpecificationForRunning.JobName);

            if (foundJobType != null)
            {
                // The interface checks run in this order, so a type assignable to both
                // IParallelJob and IJob is created through the IParallelJob branch. A type without
                // a matching constructor makes Activator throw MissingMethodException.
                if (foundJobType.IsAssignableTo(typeof(IParallelJob)))
                {
                    job = (IParallelJob)Activator.CreateInstance(foundJobType, jobSpecificationForRunning, _errorLogger);
                    break;
                }

                if (foundJobType.IsAssignableTo(typeof(IJob)))
                {
                    job = (IJob)Activator.CreateInstance(foundJobType, jobSpecificationForRunning, _errorLogger);
                    break;
                }

                if (foundJobType.IsAssignableTo(typeof(IJobEventSourced)))
                {
                    job = (IJobEventSourced)Activator.CreateInstance(foundJobType, jobSpecificationForRunning, _errorLogger);
                    break;
                }


                throw new ArgumentException($"Could not match job '{jobSpecificationForRunning.JobName}' to a supported interface. foundJobType is '{foundJobType.FullName}' in assembly '{assemblyName}'");
            }
        }

        if (job == null)
        {
            var jobAssembliesString = string.Join(',', _jobAssemblies.Keys);
            throw new ArgumentException("Could not find job '" + jobSpecificationForRunning.JobName + "'.  searched assemblies: " + jobAssembliesString);
        }

        return job;
    }
}
