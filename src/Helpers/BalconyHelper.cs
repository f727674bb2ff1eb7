using System;
using System.Drawing;
using Finch.Api;

namespace Finch
{
    /// <summary>
    /// Names and colour of a balcony's space type and program.
    /// </summary>
    public static class BalconyHelper
    {
        private static readonly Color defaultBalconyColor = Color.FromArgb(190, 200, 210);

        public static string SpaceTypeName(Project project, string spaceTypeId)
        {
            return FindSpaceType(project, spaceTypeId)?.DisplayName ?? "Undefined";
        }

        public static string ProgramName(Project project, string programId)
        {
            return FindProgram(project, programId)?.DisplayName ?? "Undefined";
        }

        /// <summary>
        /// The space type name, else the program name; the space type colour, else the program colour, else Finch's balcony colour.
        /// </summary>
        public static void Describe(Project project, string spaceTypeId, string programId, out string name, out Color color)
        {
            SpaceType spaceType = FindSpaceType(project, spaceTypeId);
            Program program = FindProgram(project, programId);
            name = spaceType?.DisplayName ?? program?.DisplayName ?? "Undefined";
            string hex = !string.IsNullOrEmpty(spaceType?.Color) ? spaceType.Color : program?.Color;
            color = string.IsNullOrEmpty(hex) ? defaultBalconyColor : ColorTranslator.FromHtml(hex);
        }

        /// <summary>
        /// The id of the project's space type with that name, any case; an empty name is unassigned (true, null id).
        /// </summary>
        public static bool TrySpaceTypeIdByName(Project project, string name, out string spaceTypeId)
        {
            spaceTypeId = string.IsNullOrEmpty(name) ? null : project?.SpaceTypes?.Find(s => string.Equals(s.DisplayName, name, StringComparison.OrdinalIgnoreCase))?.Id;
            return string.IsNullOrEmpty(name) || spaceTypeId != null;
        }

        public static bool TryProgramIdByName(Project project, string name, out string programId)
        {
            programId = string.IsNullOrEmpty(name) ? null : project?.Programs?.Find(p => string.Equals(p.DisplayName, name, StringComparison.OrdinalIgnoreCase))?.Id;
            return string.IsNullOrEmpty(name) || programId != null;
        }

        private static SpaceType FindSpaceType(Project project, string spaceTypeId)
        {
            return string.IsNullOrEmpty(spaceTypeId) ? null : project?.SpaceTypes?.Find(s => s.Id == spaceTypeId);
        }

        private static Program FindProgram(Project project, string programId)
        {
            return string.IsNullOrEmpty(programId) ? null : project?.Programs?.Find(p => p.Id == programId);
        }
    }
}
