using System;
using Finch.Api;

namespace Finch
{
    /// <summary>
    /// The organisation, project and variant selected in the Finch Rhino plug-in's panel. That panel is another
    /// program; its selection comes from FINCH_ORGANIZATION_ID, FINCH_PROJECT_ID and FINCH_VARIANT_ID.
    /// </summary>
    public class FinchPanelState
    {
        public string OrganizationId { get; private set; }
        public Project Project { get; private set; }
        public Variant Variant { get; private set; }

        /// <summary>
        /// The current selection, null when nothing is selected.
        /// </summary>
        public static FinchPanelState Current
        {
            get
            {
                string organizationId = Environment.GetEnvironmentVariable("FINCH_ORGANIZATION_ID");
                string projectId = Environment.GetEnvironmentVariable("FINCH_PROJECT_ID");
                string variantId = Environment.GetEnvironmentVariable("FINCH_VARIANT_ID");
                if (organizationId == null && projectId == null && variantId == null)
                {
                    return null;
                }
                return new FinchPanelState
                {
                    OrganizationId = organizationId,
                    Project = projectId == null ? null : new Project { Id = projectId },
                    Variant = variantId == null ? null : new Variant { Id = variantId }
                };
            }
        }
    }
}
