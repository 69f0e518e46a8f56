/*
 * Counts rows read in and written out for one source and target, with atomic adders so that
 * parallel work can add to the same report. ToString gives a one-line summary that hides whichever
 * parts have no description.
 */
using System.Threading;

namespace TELTATRO.ETL.Core.Domain.Model
{
    public class RecordCountReport
    {
        public string SourceDescription { get; set; }

        public string TargetDescription { get; set; }

        /// <summary>
        /// These are public fields rather than properties because Interlocked.Add needs a ref to a
        /// field.
        /// </summary>
        public int InRowCount;
        public int OutRowCount;

        /// <summary>
        /// Both counts start from the same value, so a report created with 5 shows 5 in and 5 out
        /// until the adders change them.
        /// </summary>
        public RecordCountReport(string sourceDescription, string targetDescription, int countInAndOut = 0)
        {
            this.SourceDescription = sourceDescription;
            this.TargetDescription = targetDescription;
            this.InRowCount = countInAndOut;
            this.OutRowCount = countInAndOut;
        }

        public RecordCountReport(string sourceDescription)
        {
            this.SourceDescription = sourceDescription;
        }

        public RecordCountReport(string itemDescription, int countInAndOut)
        {
            this.SourceDescription = itemDescription;
            this.InRowCount = countInAndOut;
            this.OutRowCount = countInAndOut;
        }

        public RecordCountReport(int countInAndOut)
        {
            this.InRowCount = countInAndOut;
            this.OutRowCount = countInAndOut;
        }


        public RecordCountReport()
        {
        }

        /// <summary>
        /// The addition is atomic, so concurrent callers do not lose increments; a negative
        /// argument lowers the count.
        /// </summary>
        public void AddToInCount(int inCount)
        {
            Interlocked.Add(ref this.InRowCount, inCount);
        }

        public void AddToOutCount(int outCount)
        {
            Interlocked.Add(ref this.OutRowCount, outCount);
        }

        /// <summary>
        /// These are two separate plain writes, not one atomic update of both counts.
        /// </summary>
        public void SetSameCountForInAndOut(int countInAndOut)
        {
            this.InRowCount = countInAndOut;
            this.OutRowCount = countInAndOut;
        }

        /// <summary>
        /// With source "a.csv", target "T", 10 in and 9 out this gives "COUNT for a.csv (10) --&gt;
        /// T (9)". Without a target only InRowCount is shown, and without either description it
        /// shows "COUNT: (10)".
        /// </summary>
        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(this.TargetDescription))
            {
                if (string.IsNullOrWhiteSpace(this.SourceDescription))
                {
                    return $"COUNT: ({this.InRowCount})";
                }

                return $"COUNT for {this.SourceDescription}: ({this.InRowCount})";
            }

            return $"COUNT for {this.SourceDescription} ({this.InRowCount}) --> {this.TargetDescription} ({this.OutRowCount})";
        }
    }
}
