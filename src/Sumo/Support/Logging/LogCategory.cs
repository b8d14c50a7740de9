using System;

namespace Sumo.Support.Logging
{
    /// <summary>
    /// defines all the locations in the software where logging can be done
    /// </summary>
    internal enum LogCategory
    {
        /// <summary>
        /// gui opreations
        /// </summary>
        GUI_OPERATION,
        /// <summary>
        /// plant operation (PLANT SETUP, for free and fixed plant)
        /// </summary>
        PLANT_OPERATION,
        /// <summary>
        /// core 'dll' operations, message passing and other operations happen here
        /// </summary>
        CORE_COMMUNICATION,
        /// <summary>
        /// misc setup activitity happening on install
        /// </summary>
        SETUP,
        /// <summary>
        /// project operations
        /// </summary>
        PROJECT,
        /// <summary>
        /// engine oprtations in CSumo.dll
        /// </summary>
        ENGINE,
        /// <summary>
        /// happens in Exception Logging in DotNet
        /// </summary>
        EXCEPTION,
        /// <summary>
        /// Plugin code goes here
        /// </summary>
        PLUGIN,
        /// <summary>
        /// testing code for internal use, not to be released in production
        /// </summary>
        TEST
    }
}
