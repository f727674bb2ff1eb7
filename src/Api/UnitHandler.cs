/*
 * Holds conversion factors between length units and millimetres as constants, each pair being the
 * reciprocals of one another, so inchesToMm times mmToInches gives 1.
 */
namespace Finch.Api
{
    // Factors between Rhino model units and millimetres.
    public static class UnitHandler
    {
        public const double cmToMm = 10;
        public const double mmToCm = 0.1;
        public const double dmToMm = 100;
        public const double mmToDm = 0.01;
        public const double mToMm = 1000;
        public const double mmToM = 0.001;
        public const double inchesToMm = 25.4;
        /// <summary>
        /// Written as a division, so it is the reciprocal of inchesToMm, evaluated at compile time.
        /// </summary>
        public const double mmToInches = 1 / 25.4;
        public const double feetToMm = 304.8;
        public const double mmToFeet = 1 / 304.8;
    }
}
