namespace P1WindowsFoundation.Window
{
    /// <summary>
    /// Owner of a Menu: its option entries bind to the owner's bool properties by name.
    /// </summary>
    public interface IMenuViewModel
    {
    }
}
