using System;
using System.Collections.Generic;

namespace Finch.Api
{
    // Height in mm for the listed stories ("{buildingId}-{index}"); a null Height disables them.
    public class StoryHeightPayLoad
    {
        public double? Height { get; set; }
        public List<string> StoryIds { get; set; }
    }

    public class WallGuideSegmentPayload
    {
        public WallGuideSegment[] WallGuideSegments { get; set; }
        public string[] StoryIds { get; set; }
    }

    // The ids of the stories whose walls are removed.
    public class RemoveStoryPlansPayload
    {
        public List<string> StoryPlans { get; set; }
    }

    public class WindowUploadPayload
    {
        public Dictionary<string, List<Window>> WindowsByStoryId { get; set; }
    }

    public class BalconyUploadPayload
    {
        public Dictionary<string, List<PlanBalcony>> BalconiesByStoryId { get; set; }
    }

    public class SetSpaceTypePayload
    {
        public string SpaceTypeId { get; set; }
        public List<string> SpaceIds { get; set; }
    }

    public class AssignProgramPayload
    {
        public string ProgramId { get; set; }
        public List<string> UnitIds { get; set; }
    }

    // The upstream Finch component shows outdated data.
    public class OutdatedDataException : Exception
    {
        public OutdatedDataException(string message) : base(message)
        {
        }
    }
}

namespace Finch.Api.Payloads
{
    public class BuildingName
    {
    }

    // A generic action on a variant, e.g. "updateOuterWallWidth".
    public class FinchAction
    {
        public string Type { get; set; }
        public object Payload { get; set; }
    }
}
