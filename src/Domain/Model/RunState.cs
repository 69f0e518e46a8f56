/*
 * Run state: NotRunning takes 0 implicitly and Started is set to 1.
 */
namespace TELTATRO.ETL.Core.Domain.Model;

public enum RunState
{
    NotRunning,
    Started = 1
}
