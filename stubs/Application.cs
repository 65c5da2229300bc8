// Stand-in for the modeling application's framework: its application model with the open
// project and the feature usage tracking. Usage marks are only recorded; no licence is checked.
using System;
using System.Collections.Generic;

namespace Syrofen.Framework.Application
{
    /// <summary>
    /// The running application: its projects and its licensed features.
    /// </summary>
    public interface IDomainApplicationModel
    {
        ProjectManager ProjectManager { get; }

        LicensedFeatureSet LicensedFeatureSet { get; }
    }

    /// <summary>
    /// In-memory application model.
    /// </summary>
    public class DomainApplicationModel : IDomainApplicationModel
    {
        public ProjectManager ProjectManager { get { return m_projectManager; } }

        public LicensedFeatureSet LicensedFeatureSet { get { return m_licensedFeatureSet; } }

        private ProjectManager m_projectManager = new ProjectManager();
        private LicensedFeatureSet m_licensedFeatureSet = new LicensedFeatureSet();
    }

    /// <summary>
    /// Holds the project the user works on.
    /// </summary>
    public class ProjectManager
    {
        public object CurrentProject
        {
            get { return m_currentProject; }
            set { m_currentProject = value; }
        }

        private object m_currentProject;
    }

    /// <summary>
    /// Records which features were used.
    /// </summary>
    public class LicensedFeatureSet
    {
        public void FeatureTrackingMark(Guid feature)
        {
            m_marks.Add(feature);
        }

        public IList<Guid> Marks { get { return m_marks; } }

        private List<Guid> m_marks = new List<Guid>();
    }

    /// <summary>
    /// The IDs under which feature usage is tracked.
    /// </summary>
    public static class FeatureTrackingGUIDs
    {
        public static readonly Guid ScadaPublishingOnTimeStepChange = new Guid("5c0b7d3e-2f41-4a8e-9b6d-71e3a0c4f812");
    }
}
