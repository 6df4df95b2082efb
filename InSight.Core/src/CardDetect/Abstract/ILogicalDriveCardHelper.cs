namespace InSight.CardDetect.Abstract
{
    /// <summary>
    /// Maps logical drives to the cards behind them.
    /// </summary>
    public interface ILogicalDriveCardHelper
    {
    }
}
