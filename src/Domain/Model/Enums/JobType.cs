/*
 * Kinds of job: extract to file, load from file, database-to-database, and clean/prep.
 */
namespace TELTATRO.ETL.Core.Domain.Model.Enums;

public enum JobType
{
    ExtractFromDBToFile,
    LoadFileToDB,
    ExtractAndLoadDBToDB,
    CleanPrep
}
