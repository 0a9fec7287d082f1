/*
 * Client module that, when loaded in Security Desk, registers a task for opening the search report
 * page; under any other application type Load registers nothing, and Unload does no work.
 */
using Genetec.Sdk;
using Genetec.Sdk.Media;
using Genetec.Sdk.Workspace.Modules;
using Genetec.Sdk.Workspace.Pages;
using Genetec.Sdk.Workspace.Tasks;

namespace SmartSearch.Plugin.Client
{
    public class SearchModule : Module
    {
        public override void Load()
        {
            if (Workspace.ApplicationType == ApplicationType.SecurityDesk)
            {
                CreatePageTask<SearchPage> createSearchPage = new CreatePageTask<SearchPage>();
                createSearchPage.Initialize(Workspace);
                Workspace.Tasks.Register(createSearchPage);
            }
        }

        public override void Unload()
        {
        }
    }
}
