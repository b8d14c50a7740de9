using Sumo.Engine.Interfaces;



namespace Sumo.Engine
{
    /// <summary>
    /// describes how simulating model is loaded in Sumo
    /// </summary>
    internal enum ModelLoadedStatus
    {
        NotLoaded,
        Loaded,
        Initialized
    }
}
