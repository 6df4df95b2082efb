namespace InSight.Process.SideCar
{
    /// <summary>
    /// What processing from side cars makes besides the single images: Stitch joins the nadir
    /// pairs of a capture point, Stack makes CIR3, CIR4 and NDVI from RGB and NIR images.
    /// </summary>
    public class SideCarOptions
    {
        public bool Stitch { get; set; }
        public bool Stack { get; set; }
    }
}
