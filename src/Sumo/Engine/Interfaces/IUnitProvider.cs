namespace Sumo.Engine.Interfaces
{
    /// <summary>
    /// Supplies the unit of a variable
    /// </summary>
    internal interface IUnitProvider
    {
        /// <summary>
        /// gets the unit of the given variable
        /// </summary>
        /// <param name="variable">variable to look up</param>
        string GetUnit(Variable variable);
    }
}
