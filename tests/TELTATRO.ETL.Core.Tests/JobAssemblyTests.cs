/*
 * Tests JobAssemblyLoader and JobAssemblyCache against the test output folder. The loader finds an
 * assembly by file name in a folder or its subfolders and throws for a missing folder, a missing
 * file, or an assembly that exports no job. The cache loads a folder's assemblies and keeps only
 * those that export a job.
 */
namespace TELTATRO.ETL.Core.Tests;

public class JobAssemblyTests
{
    private static readonly string OutputFolder = AppContext.BaseDirectory;
    private static readonly string JobAssemblyFileName = Path.GetFileName(TestHost.JobAssembly.Location);

    [Fact]
    public void Loader_FindsTheJobAssemblyInTheFolderOrItsSubfolders()
    {
        var loader = new JobAssemblyLoader();

        Assert.Same(TestHost.JobAssembly, loader.GetAssembly(OutputFolder, JobAssemblyFileName));
        // Starting two levels above the output folder still finds the file, so the search descends
        // into subfolders.
        Assert.Same(TestHost.JobAssembly, loader.GetAssembly(Path.GetFullPath(Path.Combine(OutputFolder, "..", "..")), JobAssemblyFileName));
    }

    [Fact]
    public void Loader_RefusesAMissingFolderAMissingFileAndAnAssemblyWithoutJobs()
    {
        var loader = new JobAssemblyLoader();

        Assert.Throws<DirectoryNotFoundException>(() => loader.GetAssembly(Path.Combine(OutputFolder, "no-such-folder"), JobAssemblyFileName));
        Assert.Throws<FileNotFoundException>(() => loader.GetAssembly(OutputFolder, "NoSuchJobs.dll"));
        // The stubs assembly exists on disk but has no job types, which gives ArgumentException
        // rather than a not-found error.
        Assert.Throws<ArgumentException>(() => loader.GetAssembly(OutputFolder, "TELTATRO.Stubs.dll"));
    }

    [Fact]
    public void Cache_KeepsOnlyTheAssembliesOfAFolderThatExportAJob()
    {
        var cache = new JobAssemblyCache();

        cache.LoadAssembliesFromFolder(OutputFolder);
        // Unlike the loader, the cache does not throw for a missing folder.
        cache.LoadAssembliesFromFolder(Path.Combine(OutputFolder, "no-such-folder"));

        var count = cache.JobAssemblies.Count;
        Assert.Contains(TestHost.JobAssembly, cache.JobAssemblies.Values);
        Assert.DoesNotContain(cache.JobAssemblies.Values, assembly => assembly.GetName().Name is "TELTATRO.Stubs" or "xunit.core" or "Newtonsoft.Json");

        // Adding an assembly the cache already holds leaves the count unchanged, so duplicates are
        // not stored twice.
        cache.AddJobAssembly(TestHost.JobAssembly);
        Assert.Equal(count, cache.JobAssemblies.Count);
    }
}
