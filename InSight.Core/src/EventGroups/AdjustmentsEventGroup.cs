namespace InSight.EventGroups
{
    /// <summary>
    /// Image adjustment events shared by the image views.
    /// </summary>
    public class AdjustmentsEventGroup
    {
    }
}
