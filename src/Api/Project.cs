using System.Collections.Generic;

namespace Finch.Api
{
    public class Project
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<SpaceType> SpaceTypes { get; set; }
        public List<Program> Programs { get; set; }
        public List<CustomProperty> CustomProperties { get; set; }
    }

    public class Variant
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    // One data item of a variant; Value holds the typed C# object for its path (List<Building> for outputs/buildings...).
    public class VariantData
    {
        public string Type { get; set; }
        public string Version { get; set; }
        public object Value { get; set; }
    }

    // One manifest entry of a variant: a data path and the URL it is downloaded from.
    public class VariantDataInfo
    {
        public string Path { get; set; }
        public string Url { get; set; }
    }

    public class SpaceType
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public string Class { get; set; }
        public bool GfaExclude { get; set; }
        public bool NiaExclude { get; set; }
        public bool SlabCut { get; set; }
        public bool VerticalTransportation { get; set; }
        public Dictionary<string, int> CustomPropertyValues { get; set; }
    }

    public class Program
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public bool GfaExclude { get; set; }
        public bool NiaExclude { get; set; }
        public bool GiaExclude { get; set; }
        public bool UfaExclude { get; set; }
        public Dictionary<string, int> CustomPropertyValues { get; set; }
    }

    // A custom property defined on the project; Scope is "program" or "space type".
    public class CustomProperty
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string Scope { get; set; }
        public string Measure { get; set; }
        public string Unit { get; set; }
    }

    public class VariantStats
    {
        public double TotalGfa { get; set; }
        public double TotalNia { get; set; }
        public double TotalGia { get; set; }
        public int BuildingCount { get; set; }
        public double AverageCompactness { get; set; }

        // program id -> (custom property id -> calculated result)
        public Dictionary<string, Dictionary<string, int>> CustomProperties { get; set; }
    }

    // A default wall width of a variant: Value.Site.Default is the width in mm.
    public class WallDefaultWidth
    {
        public WallDefaultWidthValue Value { get; set; }
    }

    public class WallDefaultWidthValue
    {
        public WallDefaultWidthSite Site { get; set; }
    }

    public class WallDefaultWidthSite
    {
        public double Default { get; set; }
    }

    public class Organization
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }
}
