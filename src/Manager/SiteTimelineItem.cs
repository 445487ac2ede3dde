using System;

namespace Rendario.Applications.Perseus.Plugin.Cryo.Manager
{
    /// <summary>
    /// One entry of a site's timeline.
    /// </summary>
    public class SiteTimelineItem
    {
        public SiteTimelineItem(DateTime timeCreated)
        {
            TimeCreated = timeCreated;
        }

        public DateTime TimeCreated { get; }
    }

    public class SiteTimelineNote : SiteTimelineItem
    {
        public SiteTimelineNote(DateTime timeCreated, string note) : base(timeCreated)
        {
            Note = note;
        }

        public string Note { get; set; }
    }

    /// <summary>
    /// A file attached to the site, stored in the project under PathInProject.
    /// </summary>
    public class SiteTimelineFile : SiteTimelineItem
    {
        public SiteTimelineFile(DateTime timeCreated, string pathInProject) : base(timeCreated)
        {
            PathInProject = pathInProject;
        }

        public string PathInProject { get; }
    }
}
