namespace InSight.Test
{
    /// <summary>
    /// Test automation hook; the programs pass none.
    /// </summary>
    public class TestManager
    {
    }
}
