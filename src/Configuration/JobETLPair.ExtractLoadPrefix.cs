/*
 * Partial JobETLPair holding an extract name, a load name and a prefix as plain strings.
 */
namespace TELTATRO.ETL.Core.Configuration;

public partial class JobETLPair
{
    public string Extract { get; set; }
    public string Load { get; set; }
    public string Prefix { get; set; }
}
