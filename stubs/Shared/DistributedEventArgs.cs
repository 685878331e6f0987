// Stand-in for the maker's shared distributed event contracts (Melteria.DistributedEventArgs): the
// study events the PACS publishes for the worklist, and the study status they carry.
namespace Melteria.DistributedEventArgs
{
    public enum StudyStatus
    {
        None = 0,
        Scheduled = 1,
        Arrived = 2,
        Started = 3,
        Completed = 4,
        Reported = 5,
        Validated = 6,
        MRValidated = 7,
        Delivered = 8
    }

    public abstract class StudyDistributedEventEto
    {
        public Guid? TenantId { get; set; }
        public string StudyUid { get; set; }
        public string AccessionNumber { get; set; }
    }

    public class StudyStatusUpdatedDistributedEventEto : StudyDistributedEventEto
    {
        public StudyStatus StudyStatus { get; set; }
        public string ReportFilePath { get; set; }
    }

    public class StudyAssignmentChangedDistributedEventEto : StudyDistributedEventEto
    {
        public bool IsAssigned { get; set; }
        public Guid? FirstAssignedUserId { get; set; }
        public Guid? SecondAssignedUserId { get; set; }
        public Guid? ThirdAssignedUserId { get; set; }
    }

    public class StudySuspensionChangedDistributedEventEto : StudyDistributedEventEto
    {
        public bool IsSuspended { get; set; }
    }
}
