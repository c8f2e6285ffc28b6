namespace DrameTia
{
    public static class enums
    {
        /// <summary>How often a job runs, passed where a count is expected.</summary>
        public static class IntervalType
        {
            public const int Daily = 1;
        }
    }
}
