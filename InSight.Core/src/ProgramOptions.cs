namespace InSight
{
    /// <summary>
    /// The feature set of the running program, derived from its edition; test mode and a few
    /// switches are set afterwards from the command line.
    /// </summary>
    public class ProgramOptions
    {
        public enum ProgramEdition
        {
            Basic,
            Advanced,
            Professional,
            FlagsTrigger,
            Ixt1
        }

        public ProgramOptions(ProgramEdition edition)
        {
            Edition = edition;
            bool isTrigger = edition == ProgramEdition.FlagsTrigger || edition == ProgramEdition.Ixt1;
            ProgramName = isTrigger ? "iXTrigger" : "iXView";
            EditionName = edition.ToString();

            EnableProcessing = true;
            EnableAddImages = true;
            EnablePlacingOutputfilesNextToSourceFiles = true;
            EnableSelectRecipes = edition != ProgramEdition.Basic;
            EnableCopying = edition == ProgramEdition.Professional;
            EnableCardSupport = edition == ProgramEdition.Professional;
            EnableCameraSupport = isTrigger;
            EnableAerial = edition == ProgramEdition.FlagsTrigger;
        }

        public ProgramEdition Edition { get; }

        /// <summary>
        /// Product name used in registration ids; it depends only on the edition, so it stays
        /// stable across versions.
        /// </summary>
        public string ProgramName { get; }
        public string EditionName { get; }

        public bool IsTestMode { get; private set; }
        public bool EnableMetaDataDump { get; set; }
        public bool EnableMetaDataDumpAll { get; set; }
        public bool EnableTouchUI { get; set; }
        public bool EnableDashboard { get; set; }

        public bool EnableProcessing { get; }
        public bool EnableAddImages { get; }
        public bool EnablePlacingOutputfilesNextToSourceFiles { get; }
        public bool EnableSelectRecipes { get; }
        public bool EnableCopying { get; }
        public bool EnableCardSupport { get; }
        public bool EnableCameraSupport { get; }
        public bool EnableAerial { get; }

        public void SetTestMode(bool enable)
        {
            IsTestMode = enable;
        }
    }
}
