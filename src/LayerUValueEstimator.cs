using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVia
{
    /// <summary>
    /// U-value (BTU/(h·ft²·°F)) of a layer stack: 1 / (inside film + Σ layer R + outside film).
    /// Null when the stack is empty or any layer with thickness lacks a thermal resistance.
    /// </summary>
    internal static class LayerUValueEstimator
    {
        // ASHRAE surface film resistances, h·ft²·°F/BTU (still air inside, 15 mph wind outside).
        private const double OutsideFilm = 0.17;

        internal static double? Estimate(List<HvacLayer> layers, string surfaceType)
        {
            if (layers == null || layers.Count == 0 ||
                layers.Any(layer => layer == null || layer.Function == "INCOMPLETE_EXTRACTION" ||
                    (layer.ThicknessFt > 0 && !(layer.ThermalResistance > 0))))
            {
                return null;
            }

            double insideFilm = surfaceType switch
            {
                "ROOF" => 0.61,
                "FLOOR" => 0.92,
                _ => 0.68
            };
            double total = insideFilm + OutsideFilm + layers.Sum(layer => layer.ThermalResistance ?? 0d);
            return Math.Round(1.0 / total, 4);
        }
    }
}
