// Names that the first commit's files use without importing them: the project imported these for every file.
global using GrasshopperAsyncComponent;
global using FinchComponents = Finch.GrasshopperComponents;
global using Grasshopper;
global using Grasshopper.Kernel.Data;
global using Finch.GrasshopperTypes;
