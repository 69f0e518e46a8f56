/*
 * Reads a JobRunReport back from JSON one field at a time, so that a bad field is recorded rather
 * than failing the whole read; writing simply serializes the object as it is. ReadJson loads the
 * JSON into a JObject, reads the known properties in a fixed order and appends a line to a
 * StringBuilder for each problem. propNameBeingProcessed tracks the current property, so an
 * exception that reaches the outer catch can name it. If any problems were collected, they become
 * the report's ErrorMessage. JobRunResults are read with embedded $type names, which
 * EnsureModelTypeNames first limits to types from the JobRunResult assembly.
 */
using System;
using System.Linq;
using System.Text;
using TELTATRO.Data.Core.Dictionaries;
using TELTATRO.ETL.Core.Domain.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TELTATRO.ETL.Core.Converters
{
    public class JobRunReportJsonConverter : Newtonsoft.Json.JsonConverter<JobRunReport>
    {
        public override void WriteJson(JsonWriter writer, JobRunReport value, JsonSerializer serializer)
        {
            JToken.FromObject(value).WriteTo(writer);
        }

        public override JobRunReport ReadJson(JsonReader reader, Type objectType, JobRunReport existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var jObject = JObject.Load(reader);

            JobRunReport jobRunReport = null;
            JobSpecification jobSpecification = null;
            Guid correlationID = default, jobInstanceID = default;
            string serviceBusMessageID = null;
            var sb = new StringBuilder();
            // Updated before each property is read, so the outer catch can report which property
            // was being read when it failed; any property after that one is not read at all.
            var propNameBeingProcessed = "NONE";
            try
            {
                propNameBeingProcessed = "JobSpecification";
                // This property has its own try/catch, so a malformed JobSpecification is logged,
                // leaves jobSpecification null, and reading continues with the remaining fields.
                try
                {
                    // The property-name match here is case-sensitive.
                    jobSpecification = jObject.GetValue(propNameBeingProcessed, StringComparison.InvariantCulture)?.ToObject<JobSpecification>();
                }
                catch (Exception ex)
                {
                    sb.AppendLine($"ERROR deserializing '{propNameBeingProcessed}': {ex.Message}");
                }

                propNameBeingProcessed = "CorrelationID";
                // Guid.TryParse sets the out value to Guid.Empty on failure, so a missing or
                // malformed CorrelationID produces an Empty ID plus a logged error.
                if (!Guid.TryParse(jObject.GetSafeValue("CorrelationID")?.Value<string>(), out correlationID))
                {
                    sb.AppendLine("ERROR deserializing 'CorrelationID'");
                }

                propNameBeingProcessed = "JobInstanceID";
                if (!Guid.TryParse(jObject.GetSafeValue("JobInstanceID")?.Value<string>(), out jobInstanceID))
                {
                    sb.AppendLine("ERROR deserializing 'JobInstanceID'");
                }

                propNameBeingProcessed = "ServiceBusMessageID";
                serviceBusMessageID = jObject.GetSafeValue("ServiceBusMessageID")?.Value<string>();

                propNameBeingProcessed = "StartTime";
                // Unlike the IDs, a missing StartTime is not logged as an error; it falls back to
                // DateTime.MinValue.
                var startTime = jObject.GetSafeValue("StartTime")?.Value<DateTime>() ?? default;

                propNameBeingProcessed = "TimeElapsedAtFinish";
                // The value is parsed as text, so "00:01:30" gives 90 seconds; a missing or
                // unparsable value leaves TimeSpan.Zero and logs an error.
                if (!TimeSpan.TryParse(jObject.GetSafeValue("TimeElapsedAtFinish")?.Value<string>(), out var timeElapsedAtFinish))
                {
                    sb.AppendLine("ERROR deserializing 'TimeElapsedAtFinish'");
                }

                propNameBeingProcessed = "Tags";
                // Each array entry's string value is taken; when Tags is absent the
                // null-conditional chain stops early and tags stays null.
                var tags = jObject.GetValue("Tags")?.Values()?.Select(tag => tag.Value<string>()).ToList();

                jobRunReport = new JobRunReport(
                    jobSpecification,
                    correlationID,
                    jobInstanceID,
                    serviceBusMessageID,
                    startTime,
                    timeElapsedAtFinish,
                    tags);

                propNameBeingProcessed = "PercentComplete";
                jobRunReport.PercentComplete = jObject.GetSafeValue("PercentComplete").Value<double>();

                propNameBeingProcessed = "ErrorMessage";
                jobRunReport.ErrorMessage = jObject.GetSafeValue("ErrorMessage").Value<string>();

                propNameBeingProcessed = "JobRunResults";
                var jobRunResultsToken = jObject.GetSafeValue("JobRunResults");
                // The $type check runs before deserialization, so a disallowed type throws and is
                // caught by the outer catch under the name JobRunResults.
                EnsureModelTypeNames(jobRunResultsToken);
                // A fresh serializer is used so that $type names in the JSON pick the concrete
                // JobRunResult subtype; none of the settings of the serializer passed in are
                // applied.
                jobRunReport.JobRunResults = jobRunResultsToken.ToObject<JobRunResult[]>(new JsonSerializer()
                {
                    TypeNameHandling = TypeNameHandling.Objects,
                    TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple

                });

            }
            catch (Exception ex)
            {
                sb.AppendLine($"ERROR deserializing '{propNameBeingProcessed}': {ex.Message}");
            }

            // An empty builder means every field was read without a logged problem, and the report
            // is returned as built.
            if (sb.Length > 0)
            {
                // Collected errors replace any ErrorMessage that was read from the JSON. A field
                // that failed before the report was built leaves a report of the fields read so far.
                jobRunReport ??= new JobRunReport(jobSpecification, correlationID, jobInstanceID, serviceBusMessageID, errorMessage: null);
                jobRunReport.ErrorMessage = "ERROR in JobRunReportJsonConverter!" + Environment.NewLine + sb.ToString();
            }

            return jobRunReport;
        }

        /// <summary>
        /// Walks the token and all of its descendants, and throws on any "$type" value that is not
        /// a non-generic type defined in JobRunResult's assembly. A token that is not a container,
        /// such as a null value, is not checked at all.
        /// </summary>
        private static void EnsureModelTypeNames(JToken token)
        {
            if (token is not JContainer container)
            {
                return;
            }

            var modelAssembly = typeof(JobRunResult).Assembly;
            var modelAssemblyName = modelAssembly.GetName().Name;
            foreach (var typeProperty in container.DescendantsAndSelf().OfType<JProperty>().Where(p => p.Name == "$type"))
            {
                // A $type value that is not a string becomes empty, so IndexOf returns -1 and the
                // value is rejected.
                var typeName = (typeProperty.Value as JValue)?.Value as string ?? string.Empty;
                var separatorIndex = typeName.IndexOf(',');
                // For "TELTATRO.ETL.Core.Domain.Model.RowLevelErrorEvent, A" the text after the
                // first comma, up to any further comma, must equal the model assembly's simple
                // name A, and the text before it must resolve in that assembly. Any name
                // containing '[', as generic names do, is rejected.
                var isModelType = separatorIndex > 0
                    && typeName.IndexOf('[') < 0
                    && string.Equals(typeName.Substring(separatorIndex + 1).Split(',')[0].Trim(), modelAssemblyName, StringComparison.Ordinal)
                    && modelAssembly.GetType(typeName.Substring(0, separatorIndex).Trim(), false) != null;

                if (!isModelType)
                {
                    throw new JsonSerializationException($"Type '{typeName}' is not allowed in 'JobRunResults'.");
                }
            }
        }
    }
}
