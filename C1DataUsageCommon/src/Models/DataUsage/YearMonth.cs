namespace C1DataUsageCommon.Models.DataUsage
{
    //This is to store current month and last month with years
    public class YearMonth
    {
        /// <summary>
        /// Plain holder; filling previous month across January is left to callers.
        /// </summary>
        public int CurrentYear { get; set; }
        public int CurrentMonth { get; set; }
        public int PreviousYear { get; set; }
        public int PreviousMonth { get; set; }
    }
}
