namespace InSight.Undo
{
    /// <summary>
    /// The undo history of image edits, shared by the views that change images.
    /// </summary>
    public class UndoManager
    {
    }
}
