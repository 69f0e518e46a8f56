/*
 * Holds job assemblies by string key, loaded from a folder or added one at a time.
 */
using System.Reflection;

namespace TELTATRO.ETL.Core;

public interface IJobAssemblyCache
{
    IDictionary<string, Assembly> JobAssemblies { get; }
    void LoadAssembliesFromFolder(string folderPath);
    void AddJobAssembly(Assembly jobAssembly);
}
