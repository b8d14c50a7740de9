namespace Sumo.Engine
{
    /// <summary>
    /// This is the number for corresponding data types in Sumo.
    /// </summary>
    internal enum CType_e
    {
        /// <summary>
        /// floating point
        /// </summary>
        REAL=0,
        /// <summary>
        /// integral data type
        /// </summary>
        INT=1,
        /// <summary>
        /// logical datatype
        /// </summary>
        BOOL=2,
        /// <summary>
        /// string datatype
        /// </summary>
        STRING=3,
        /// <summary>
        /// real data type, but 1D only
        /// </summary>
        REALARRAY=4,
        /// <summary>
        /// Number of supported datatypes 
        /// </summary>
        NumOfTypes=5,
        /// <summary>
        /// default or not recognized
        /// </summary>
        Unknown=6
    }
}
