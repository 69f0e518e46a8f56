/*
 * Keeps a set of loaded assemblies that export at least one IJob type, keyed by each assembly's
 * full name. It is filled either by scanning a folder's DLLs or by adding an assembly directly. A
 * second assembly with an identity already present is skipped.
 */
using System.Collections.Concurrent;
using System.Reflection;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;
namespace TELTATRO.ETL.Core;

public class JobAssemblyCache : IJobAssemblyCache
{

    public IDictionary<string, Assembly> JobAssemblies { get; private set; }

    public JobAssemblyCache()
    {
        JobAssemblies = new ConcurrentDictionary<string, Assembly>();
    }

    public void LoadAssembliesFromFolder(string folderPath)
    {
        // A missing folder adds nothing and raises no error. Only the top folder is scanned, not
        // its subfolders.
        if (Directory.Exists(folderPath))
        {
            var dllFilePaths = Directory.GetFiles(folderPath, "*.dll");

            foreach (var dllFilePath in dllFilePaths)
            {
                var assembly = Assembly.LoadFrom(dllFilePath);

                if (!JobAssemblies.ContainsKey(assembly.FullName))
                {
                    var containsJobTypes = assembly.ExportedTypes.Any(t => typeof(IJob).IsAssignableFrom(t));
                    
                    if (containsJobTypes) AddJobAssembly(assembly);
                }
            }
        }
    }

    public void AddJobAssembly(Assembly jobAssembly)
    {
        if (!JobAssemblies.ContainsKey(jobAssembly.FullName))
        {
            JobAssemblies.Add(jobAssembly.FullName, jobAssembly);
        }
    }
}
