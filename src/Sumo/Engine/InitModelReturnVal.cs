namespace Sumo.Engine
{
    /// <summary>
    /// defines the return value of the InitModel function
    /// </summary>
    internal enum InitModelReturnVal
    {
        /// <summary>
        /// No error
        /// </summary>
        OK=0,
        /// <summary>
        /// Model load failed
        /// </summary>
        MODELLOADFAILED,
        /// <summary>
        /// variable failed
        /// </summary>
        VARIABLEFAILURE,
        /// <summary>
        /// Model not found 
        /// </summary>
        MODELNOTFOUND,
        /// <summary>
        /// Model too big, large simulators like, CarMaker have a size limit.
        /// </summary>
        MODELTOOBIG
    }
}
