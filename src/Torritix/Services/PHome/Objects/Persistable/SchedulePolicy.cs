namespace Torritix.Services.PHome.Objects.Persistable
{
    /// <summary>
    /// A schedule of the SchedulePolicy table
    /// </summary>
    public class SchedulePolicy
    {
        public int Id { get; set; }

        public string CronString { get; set; }
    }
}
