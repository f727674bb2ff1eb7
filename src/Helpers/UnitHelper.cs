using Finch.Api;
using Rhino;

namespace Finch
{
    public static class UnitHelper
    {
        /// <summary>
        /// A length in millimetres in the active document's model units; units Finch does not know keep the millimetres.
        /// </summary>
        public static double GetMmValueInRhinoUnits(double mm)
        {
            switch (RhinoDoc.ActiveDoc?.ModelUnitSystem)
            {
                case UnitSystem.Centimeters:
                    return mm * UnitHandler.mmToCm;
                case UnitSystem.Decimeters:
                    return mm * UnitHandler.mmToDm;
                case UnitSystem.Meters:
                    return mm * UnitHandler.mmToM;
                case UnitSystem.Inches:
                    return mm * UnitHandler.mmToInches;
                case UnitSystem.Feet:
                    return mm * UnitHandler.mmToFeet;
                default:
                    return mm;
            }
        }
    }
}
