/*
 * Resource shape for a shared report. Create builds it from a SharedReport by copying the id,
 * hash, name, tag combinations and billable filter type.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
    public class SharedReportResource
    {
        public int Id { get; set; }

        public string Hash { get; set; }

        public string Name { get; set; }

        public string[] TagCombinations { get; set; }

        public int BillableFilterType { get; set; }

        /// <summary>
        /// Reads sharedReport's members without a null check, so a null argument throws
        /// NullReferenceException.
        /// </summary>
        public static SharedReportResource Create(SharedReport sharedReport)
        {
            return new SharedReportResource
            {
                Id = sharedReport.Id,
                Hash = sharedReport.Hash,
                Name = sharedReport.Name,
                TagCombinations = sharedReport.TagCombinations,
                BillableFilterType = sharedReport.BillableFilterType,
            };
        }
    }
}
