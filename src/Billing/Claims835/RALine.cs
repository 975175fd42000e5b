/*
 * Holds one remittance line with its amounts, dates, ICN and error codes; two lines count as the
 * same line when their Id matches.
 */
using System;
using System.Collections.Generic;

namespace Claims835
{
    /// <summary>A service line of an 835 remittance advice.</summary>
    public class RALine
    {
        public int Id { get; set; }
        public int? ServiceLineId { get; set; }
        public string Provider { get; set; }
        public string Medicaid { get; set; }
        public DateTime ServiceDate { get; set; }
        public long ICN { get; set; }
        public DateTime RADate { get; set; }
        public float Billed { get; set; }
        public float Paid { get; set; }
        /// <summary>
        /// Zero or negative Paid counts as unpaid.
        /// </summary>
        public bool IsPaid { get { return Paid > 0; } }
        public List<string> Errors { get; set; } = new List<string>();
        public string ErrorCodes { get { return string.Join(",", Errors); } }

        /// <summary>
        /// Equality ignores every field but Id, so HashSet and Dictionary keys treat lines with the
        /// same Id as one line.
        /// </summary>
        public override bool Equals(object obj) { var r = obj as RALine; return r != null && r.Id == Id; }
        public override int GetHashCode() { return Id; }
    }
}
