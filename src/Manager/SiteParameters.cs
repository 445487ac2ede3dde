/*
 * Holds one site's stored values as properties that report changes: each setter goes through
 * SetField, which stores the value and notifies only when it differs. The timeline is a fixed
 * ObservableCollection that reports its own additions and removals. A new instance has empty WDs,
 * positions with no axis set and the first lamella status.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Plugin.Cryo.AutoTemBridge.Interfaces;
using Rendario.Applications.Perseus.Base.Types;

namespace Rendario.Applications.Perseus.Plugin.Cryo.Manager
{
    /// <summary>
    /// Stored data of one site: working distances and positions recorded for it, its lamella
    /// status and its timeline. The mapping position is the layer origin and is not kept here.
    /// </summary>
    public class SiteParameters : INotifyPropertyChanged
    {
        /// <summary>
        /// Empty marks a WD that has not been recorded yet.
        /// </summary>
        private Length mappingWD = Length.Empty;
        private Position eucentricPosition;
        private Length eucentricWD = Length.Empty;
        private Position lamellaPosition;
        private Length lamellaWD = Length.Empty;
        private ELamellaStatus lamellaStatus;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<SiteTimelineItem> TimelineItems { get; } = new ObservableCollection<SiteTimelineItem>();

        public Length MappingWD
        {
            get { return mappingWD; }
            set { SetField(ref mappingWD, value, nameof(MappingWD)); }
        }

        public Position EucentricPosition
        {
            get { return eucentricPosition; }
            set { SetField(ref eucentricPosition, value, nameof(EucentricPosition)); }
        }

        public Length EucentricWD
        {
            get { return eucentricWD; }
            set { SetField(ref eucentricWD, value, nameof(EucentricWD)); }
        }

        public Position LamellaPosition
        {
            get { return lamellaPosition; }
            set { SetField(ref lamellaPosition, value, nameof(LamellaPosition)); }
        }

        public Length LamellaWD
        {
            get { return lamellaWD; }
            set { SetField(ref lamellaWD, value, nameof(LamellaWD)); }
        }

        public ELamellaStatus LamellaStatus
        {
            get { return lamellaStatus; }
            set { SetField(ref lamellaStatus, value, nameof(LamellaStatus)); }
        }

        /// <summary>
        /// Uses the type's Equals, so Length and Position compare by value: setting MappingWD to
        /// Empty while it is already Empty, or setting a position equal to the current one, raises
        /// nothing.
        /// </summary>
        private void SetField<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
