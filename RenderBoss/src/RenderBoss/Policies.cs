namespace RenderBoss
{
    /// <summary>
    /// Values of Settings.threadManagementPolicy (index of threadManagementCombo), as RenderThreadAdvisor's STYLE_* values.
    /// </summary>
    public static class ThreadManagementPolicy
    {
        public const int Manual = 0;
        public const int Chill = 1;
        public const int Balanced = 2;
        public const int Demanding = 3;
        public const int Dictator = 4;
        public const int Current_Jobs_Proportional = Demanding; // the default policy (Settings.threadManagementPolicy)
    }

    /// <summary>
    /// Values of the video render policy of a machine, in the order of RenderMachine.RenderPolicy.
    /// </summary>
    public static class VideoPlacementPolicy
    {
        public const int Always = 0;
        public const int When_Needed = 1;
        public const int Never = 2;
    }
}
