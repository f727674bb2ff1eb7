/*
 * Declares a contract exposing variant data as a read-only list of strings.
 */
using System;
using System.Collections.Generic;
using Finch.Api;

namespace GrasshopperPlugin
{
    public interface IVariantData
    {
        List<String> VariantData { get; }
    }
}
