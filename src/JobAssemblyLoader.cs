/*
 * Finds a job assembly file by name under a base folder, loads it, and accepts it only if it
 * exports a type assignable to IJob. Each failure case throws: a missing base folder, a file found
 * nowhere below it, or an assembly without job types.
 */
using System.Reflection;
using TELTATRO.ETL.Core.Domain.Model.JobTypes;

namespace TELTATRO.ETL.Core;

public class JobAssemblyLoader
{
    /// <summary>
    /// Either returns the assembly or throws; it never returns null.
    /// </summary>
    public Assembly? GetAssembly(string basePathToSearch, string assemblyFileName)
    {
        if (!Directory.Exists(basePathToSearch))
            throw new DirectoryNotFoundException($"Base path not found: {basePathToSearch}");

        var assemblyFullPath = Path.Combine(basePathToSearch, assemblyFileName);

        if (!File.Exists(assemblyFullPath))
        {
            // When the file is not directly in the base folder, the whole tree below it is
            // searched. A null result from the search is turned into FileNotFoundException by the
            // empty check.
            assemblyFullPath = FindFileInSubfolderOf(basePathToSearch, assemblyFileName); 
            if (string.IsNullOrEmpty(assemblyFullPath)) throw new FileNotFoundException("Assembly file not found", assemblyFileName);
        }

        var assembly = Assembly.LoadFrom(assemblyFullPath);
        var iJobInterfaceType = typeof(IJob);
        var containsJobTypes = assembly.ExportedTypes.Any(t => iJobInterfaceType.IsAssignableFrom(t));

        if (!containsJobTypes)
            throw new ArgumentException("Assembly does not contain any jobs that inherit from IJob");

        return assembly;
    }

    private string FindFileInSubfolderOf(string basePathToSearch, string assemblyFileName)
    {
        var exactMatches = Directory.GetFiles(basePathToSearch,
            assemblyFileName,
            SearchOption.AllDirectories);

        if (!exactMatches.Any())
            return null;

        // When several subfolders hold a copy, the one with the latest last-write time is chosen.
        var mostRecentVersion = exactMatches
            .OrderByDescending(q => File.GetLastWriteTime(q))
            .First();

        return mostRecentVersion;
    }
}
