/*
 * Items starts as an empty list rather than null, alongside TotalCount.
 */
using System.Collections.Generic;

namespace FenreRel
{
    public class TrashListResult
    {
        public List<CloudTrash> Items { get; set; } = new List<CloudTrash>();
        public int TotalCount { get; set; }
    }
}
