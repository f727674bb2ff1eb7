/*
 * Mutable holder pairing a variant data value with its path, type name and integer weight.
 */
using Grasshopper.Kernel.Types;

namespace Finch.GrasshopperPlugin;

public class VariantDataWrapper
{
    public object VariantData { get; set; }
    public string VariantDataPath { get; set; }
    public string VariantDataType { get; set; }
    public int Weight { get; set; }
}
