// Stand-in for DotNetNuke: the DotNetNuke.UI.WebControls namespace, which the module imports but uses nothing from.
namespace DotNetNuke.UI.WebControls
{
    public static class WebControlsNamespace
    {
    }
}
