// Stand-in for the host's SDK (Genetec.Sdk.Workspace): the desk application's workspace, modules,
// tasks and report pages. A plain stand-in: properties keep what is set, the task list keeps what
// is registered; nothing is shown.
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using Genetec.Sdk.Workspace.Pages;

namespace Genetec.Sdk.Workspace
{
    public class Workspace
    {
        public ApplicationType ApplicationType { get; set; }

        public IEngine Sdk { get; set; }

        public TaskList Tasks { get; } = new();
    }

    public class TaskList
    {
        public List<object> Registered { get; } = new();

        public void Register(object task) => Registered.Add(task);
    }
}

namespace Genetec.Sdk.Workspace.Modules
{
    public abstract class Module
    {
        public Workspace Workspace { get; set; }

        public abstract void Load();

        public abstract void Unload();
    }
}

namespace Genetec.Sdk.Workspace.Tasks
{
    public class CreatePageTask<TPage> where TPage : ReportPage
    {
        public Workspace Workspace { get; private set; }

        public void Initialize(Workspace workspace) => Workspace = workspace;
    }
}

namespace Genetec.Sdk.Workspace.Pages
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PageAttribute : Attribute
    {
        public PageAttribute(Type descriptorType) => DescriptorType = descriptorType;

        public Type DescriptorType { get; }
    }

    public enum ReportFieldType { Guid, DateTime, Text, Image }

    public enum TaskIconColor { Teal }

    public class ReportField
    {
        public ReportFieldType Type { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsSource { get; set; }

        public int InitialWidth { get; set; }

        public int ImageMaxHeight { get; set; }

        public int ImageMaxWidth { get; set; }
    }

    public abstract class ReportFilter : UserControl
    {
        public Workspace Workspace { get; set; }

        protected abstract string FilterName { get; }

        protected abstract bool IsStateValid { get; }

        protected abstract string FilterData { get; }

        protected virtual void Initialize()
        {
        }

        protected void OnModified()
        {
        }
    }

    public abstract class ReportPage
    {
        public virtual bool SupportsTiles => false;

        public virtual bool SupportsCharts => false;

        public abstract List<ReportField> Fields { get; }

        protected abstract ReportFilter CustomFilter { get; }

        protected virtual bool DisplayTimeRangeFilter => false;

        protected virtual bool DisplayEntityFilter => false;

        protected abstract List<EntityType> EntityTypes { get; }
    }

    public abstract class PageDescriptor
    {
        protected IEngine m_sdk;

        public abstract Guid Type { get; }

        public abstract string Name { get; }

        public abstract string Description { get; }

        public abstract Guid CategoryId { get; }

        public abstract ImageSource Icon { get; }

        public abstract ImageSource Thumbnail { get; }

        public virtual TaskIconColor IconColor => TaskIconColor.Teal;

        public virtual bool AllowOfflineExecution => false;

        public abstract bool HasPrivilege();
    }
}
