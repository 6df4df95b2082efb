namespace InSight
{
    /// <summary>
    /// The running program's identity and folders; implemented by each program's App class and
    /// read through Application.Current.
    /// </summary>
    public interface IApplicationContext
    {
        ProgramOptions.ProgramEdition DefaultEdition { get; }
        string ProgramName { get; }
        bool FirstTimeRun { get; }
        string ConfigFolder { get; }
        string ConfigBackupFolder { get; }
        string DebugLogFolder { get; }
        string RecipeFolder { get; }
        string GeometricCalibrationsFolder { get; set; }
        string ColorProfileFolder { get; }
        string FilmCurveFolder { get; }
        string RegistrationFolder { get; }
        string CameraLogFolder { get; }
    }
}
