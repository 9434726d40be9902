/*
 * One recorded status entry, of the kind Run.AddStatusChange appends. AreEqual compares all four
 * fields by value. Effective uses DateTimeOffset equality, which treats the same instant at
 * different offsets as equal.
 */
using System;

namespace MireVel.Models.Bd2Api
{
    public class RunStatusChange
    {
        public DateTimeOffset Effective { get; set; }
        public string StatusCode { get; set; }
        public string SubStatusCode { get; set; }
        public string Comment { get; set; }

        /// <summary>
        /// Neither argument may be null; a null throws on the first property read.
        /// </summary>
        public static bool AreEqual(RunStatusChange a, RunStatusChange b)
        {
            return a.Effective == b.Effective && a.StatusCode == b.StatusCode && a.SubStatusCode == b.SubStatusCode && 
                a.Comment == b.Comment;
        }
    }
}
