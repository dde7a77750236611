using System;
using Autodesk.Revit.DB;
using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Одиниці рецепта й звіту (мм, градуси, м³/год) ↔ внутрішні одиниці Revit (фути, радіани,
    /// кубічні фути за секунду).
    /// </summary>
    internal static class Units
    {
        /// <summary>Міліметрів у футі.</summary>
        private const double MmPerFoot = 304.8;

        /// <summary>Кубічних метрів у кубічному футі.</summary>
        private const double M3PerCubicFoot = 0.3048 * 0.3048 * 0.3048;

        public static double Mm(double mm) => mm / MmPerFoot;
        public static double ToMm(double feet) => feet * MmPerFoot;

        public static double Deg(double degrees) => degrees * Math.PI / 180;
        public static double ToDeg(double radians) => radians * 180 / Math.PI;

        public static double M3h(double m3PerHour) => m3PerHour / M3PerCubicFoot / 3600;
        public static double ToM3h(double cubicFeetPerSecond) => cubicFeetPerSecond * M3PerCubicFoot * 3600;

        public static double ToMm3(double cubicFeet) => cubicFeet * MmPerFoot * MmPerFoot * MmPerFoot;

        /// <summary>Точка в мм (x, y, z) → XYZ.</summary>
        public static XYZ Point(double[] mm) => new XYZ(Mm(mm[0]), Mm(mm[1]), Mm(mm[2]));

        /// <summary>Напрям (x, y, z) → одиничний XYZ.</summary>
        public static XYZ Dir(double[] v) => new XYZ(v[0], v[1], v[2]).Normalize();

        /// <summary>XYZ → мм, кожна складова округлена для звіту.</summary>
        public static double[] ToMm(XYZ p) => new[] { RecipeNumbers.Round(ToMm(p.X)), RecipeNumbers.Round(ToMm(p.Y)), RecipeNumbers.Round(ToMm(p.Z)) };

        /// <summary>XYZ → одиничний вектор, кожна складова округлена для звіту.</summary>
        public static double[] Unit(XYZ v)
        {
            XYZ u = v.Normalize();
            return new[] { RecipeNumbers.Round(u.X), RecipeNumbers.Round(u.Y), RecipeNumbers.Round(u.Z) };
        }
    }
}
