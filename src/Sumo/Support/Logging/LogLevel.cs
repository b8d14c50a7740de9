using System;

namespace Sumo.Support.Logging
{
    /// <summary>
    /// defines the level of logging based on the sevearity of logging
    /// </summary>
    /// <remarks>Do not change the enum values as it can chnage the LogLevel bitwise combinations that are used throughout the project</remarks>
    [Flags]
    internal enum LogLevel
    {
        /// <summary>
        /// Not to be used in code
        /// </summary>
        AUTO   = -1
        /// <summary>
        /// sevearity is trace
        /// </summary>
        ,TRACE  = 1
        /// <summary>
        /// sevearity is debug
        /// </summary>
        ,DEBUG  = 2
        /// <summary>
        /// sevearity is info
        /// </summary>
        ,INFO   = 4
        /// <summary>
        /// sevearity is error
        /// </summary>
        ,ERROR  = 8
        /// <summary>
        /// sevearity is fatal
        /// </summary>
        ,FATAL  = 16
    }
}
