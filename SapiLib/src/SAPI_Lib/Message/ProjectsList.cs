/*
 * Carries the list of project names and the most recent project in a message tagged with the
 * ProjectsList command type; its text form shows only the names.
 */
using System.Collections.Generic;
using System.Linq;

namespace SAPI_Lib.Message
{
    public struct ProjectsListStruct {
        public List<string> Projectnames;
        public string LatestProject;
        
        public ProjectsListStruct(string latest_project, List<string> projects) {
            this.LatestProject = latest_project;
            this.Projectnames = projects;
        }

        /// <summary>
        /// Projectnames must be set; LatestProject is left out, e.g. names A and B print "Projects:
        /// A, B".
        /// </summary>
        public override string ToString()
        {
            return "Projects: " + string.Join(", ", Projectnames.ToArray());
        }
    }

    public class ProjectsListMsg : SapiMessage {
        public ProjectsListStruct ProjectsList;

        public ProjectsListMsg() : base(CommandType.ProjectsList) { }

        public override string ToString()
        {
            return ProjectsList.ToString();
        }
    }
}
