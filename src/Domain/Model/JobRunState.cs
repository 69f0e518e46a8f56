/*
 * Persistable record of a tenant's job RunState, whose friendly ID is built from the tenant code
 * and the job name.
 */
using System;
using TELTATRO.Data.Core;

namespace TELTATRO.ETL.Core.Domain.Model
{
    public sealed class JobRunState : PersistableEntity
    {
        #region PUBLIC PROPERTIES

        public string TenantCode { get; set; }

        public string JobName { get; set; }

        public RunState RunState { get; set; }

        public DateTime DateUpdated { get; set; }
        
        #endregion PUBLIC PROPERTIES

        #region COSMOS DB NONSENSE
        
        /// <summary>
        /// The friendly ID is recomputed from the current TenantCode and JobName each time it is
        /// requested.
        /// </summary>
        protected override Func<string> FriendlyIDFunc => () => GetFriendlyID(TenantCode, JobName);

        #endregion COSMOS DB NONSENSE
        
        public JobRunState()
        {
        }

        /// <summary>
        /// Assigns a new random _id and stamps DateUpdated in UTC; the parameterless constructor
        /// sets neither.
        /// </summary>
        public JobRunState(string tenantCode, string jobName, RunState runState)
        {
            this._id = Guid.NewGuid();
            this.TenantCode = tenantCode;
            this.JobName = jobName;
            this.RunState = runState;
            this.DateUpdated = DateTime.UtcNow;
        }

        /// <summary>
        /// Plain concatenation, so tenant "T1" and job "Load" give "T1-Load"; a null part is
        /// treated as an empty string.
        /// </summary>
        public static string GetFriendlyID(string tenantCode, string jobName) => tenantCode + "-" + jobName;
    }
}
