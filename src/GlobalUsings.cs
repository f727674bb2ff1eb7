// Names the plug-in's files use without importing them: the project imports these for every file.
global using GrasshopperAsyncComponent;
global using Grasshopper;
global using Grasshopper.Kernel.Data;
global using Finch.GrasshopperTypes;
