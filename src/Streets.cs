// Speed limits, in mph, of the city's streets that ambient drivers keep to.
using System.Collections.Generic;

public static class Streets
{
    /// <summary>
    /// A Street cannot change after it is built, because the constructor sets the name and limit
    /// once and neither has a setter.
    /// </summary>
    public class Street
    {
        public string Name { get; }
        public int SpeedLimit { get; }

        public Street(string name, int speedLimit)
        {
            Name = name;
            SpeedLimit = speedLimit;
        }
    }

    /// <summary>
    /// The field cannot be reassigned, but the list itself can still be changed at run time; limits
    /// run from 25 mph for the smallest streets to 65 for the freeways, and a name listed twice
    /// would simply appear twice.
    /// </summary>
    public static readonly List<Street> All = new List<Street>
    {
        new Street("Grove St", 25),
        new Street("Forum Dr", 25),
        new Street("Strawberry Ave", 35),
        new Street("Davis Ave", 35),
        new Street("Alta St", 35),
        new Street("Elgin Ave", 35),
        new Street("Power St", 35),
        new Street("San Andreas Ave", 35),
        new Street("Innocence Blvd", 40),
        new Street("Vespucci Blvd", 40),
        new Street("Great Ocean Hwy", 55),
        new Street("Del Perro Fwy", 65),
        new Street("Olympic Fwy", 65),
        new Street("Los Santos Fwy", 65),
        new Street("Senora Fwy", 65),
    };
}
