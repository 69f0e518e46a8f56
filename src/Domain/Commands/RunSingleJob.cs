/*
 * A command carrying everything needed to start one job instance, built either from a
 * JobSpecification or from a loosely typed dictionary such as a message body. Both factories
 * always produce a JobInstanceID: the first always generates a new one, and the second generates
 * one when the incoming value is missing or empty.
 */
using System;
using System.Collections.Generic;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.ETL.Core.Domain.Model;
using Newtonsoft.Json;

namespace TELTATRO.ETL.Core.Domain.Commands
{
    /// <summary>
    /// Command to run one job instance. FromDictionary reads keys with these exact property
    /// names.
    /// </summary>
    public class RunSingleJob
    {
        public Guid JobInstanceID { get; set; }

        public string JobName { get; set; }

        public string TenantCode { get; set; }

        public string DataStoreName { get; set; }

        public string SecondaryDataStoreName { get; set; }

        public Guid CorrelationID { get; set; }

        public bool DeleteRecordsFirstBeforeInsert { get; set; }
        
        public string IterateOnColumnName { get; set; }

        public int? StartOffsetDays { get; set; }

        public int? EndOffsetDays { get; set; }

        public string[] JobArgs { get; set; }

        /// <summary>
        /// Only JobName, TenantCode, DataStoreName and the args are copied from the specification;
        /// the other fields keep their defaults. The JobInstanceID is a new GUID on every call, and
        /// overrideJobArgs, when not null, replaces the specification's Args completely.
        /// </summary>
        public static RunSingleJob FromJobSpecification(JobSpecification jobSpecification, Guid correlationID, string[] overrideJobArgs = null)
        {
            return new RunSingleJob()
            {
                JobInstanceID = System.Guid.NewGuid(),
                CorrelationID = correlationID,
                JobName = jobSpecification.JobName,
                TenantCode = jobSpecification.TenantCode,

                DataStoreName = jobSpecification.DataStoreName,

                JobArgs = overrideJobArgs ?? jobSpecification.Args
            };
        }

        public static RunSingleJob FromDictionary(IDictionary<string, object> dictionarySource)
        {
            // JobName is the only key required up front; the exception message includes the whole
            // dictionary serialized as JSON.
            if (!dictionarySource.ContainsKey("JobName"))
            {
                throw new ArgumentException("Incoming message does not contain all the required fields.  Check JobName.  Message was: " +
                                            JsonConvert.SerializeObject(dictionarySource));
            }

            // A missing key and an explicit Guid.Empty are treated the same way, and both get a
            // fresh ID below. CorrelationID is not given this treatment and stays Empty when it is
            // absent.
            var jobInstanceID = dictionarySource.GetSafeGuidValue("JobInstanceID") ?? Guid.Empty;

            // Ensure that a new GUID will be generated IF this value is NOT present in the message...  If a value was passed in, it will be used instead!
            if (jobInstanceID == Guid.Empty)
            {
                jobInstanceID = Guid.NewGuid();
            }

            // JobArgs arrives as JSON text, so the value "[\"a\",\"b\"]" yields two args. When the
            // key is absent the result is an empty array, never null.
            var jobArgs = dictionarySource.ContainsKey("JobArgs") ? JsonConvert.DeserializeObject<string[]>(dictionarySource.GetSafeStringValue("JobArgs")) : new string[] { };

            return new RunSingleJob
                   {
                       JobInstanceID = jobInstanceID,

                       CorrelationID = dictionarySource.GetSafeGuidValue("CorrelationID") ?? Guid.Empty,
                       JobName = dictionarySource.GetSafeStringValue("JobName"),
                       TenantCode = dictionarySource.GetSafeStringValue("TenantCode"),
                       DataStoreName = dictionarySource.GetSafeStringValue("DataStoreName"),
                       SecondaryDataStoreName = dictionarySource.GetSafeStringValue("SecondaryDataStoreName"),
                       DeleteRecordsFirstBeforeInsert = dictionarySource.GetSafeBooleanValue("DeleteRecordsFirstBeforeInsert") ?? false,
                       IterateOnColumnName = dictionarySource.GetSafeStringValue("IterateOnColumnName"),
                       StartOffsetDays = dictionarySource.GetSafeIntValueNullable("StartOffsetDays"),
                       EndOffsetDays = dictionarySource.GetSafeIntValueNullable("EndOffsetDays"),
                       JobArgs = jobArgs
        };
        }
    }
}
