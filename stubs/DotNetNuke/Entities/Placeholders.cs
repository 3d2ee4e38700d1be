// Stand-in for DotNetNuke: namespaces the module imports but uses nothing from (Entities.Content.Workflow.Entities, Entities.Profile).
namespace DotNetNuke.Entities.Content.Workflow.Entities
{
    public class WorkflowEntitiesNamespace
    {
    }
}

namespace DotNetNuke.Entities.Profile
{
    public class ProfileNamespace
    {
    }
}
