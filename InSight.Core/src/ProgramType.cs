namespace InSight
{
    /// <summary>
    /// Persistent program id, used in licensing and software updates; keep the values stable.
    /// </summary>
    public enum ProgramType
    {
        iXView = 1,
        InspectionStation = 2
    }
}
