namespace TELROTIA.Services
{
    /// <summary>How SimulationService moves the simulated instrument.</summary>
    public enum SimulationMode
    {
        Profile,
        Mooring,
        Surface
    }

    /// <summary>Sea areas whose water profile SimulationService uses; list order in the simulation page.</summary>
    public enum SimulationRegion
    {
        SouthChinaSea,
        EastChinaSea,
        PacificTropical,
        Arctic,
        Custom
    }
}
