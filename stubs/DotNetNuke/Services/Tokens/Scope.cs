// Stand-in for DotNetNuke: DotNetNuke.Services.Tokens.Scope, only the values the module uses.
namespace DotNetNuke.Services.Tokens
{
    public enum Scope
    {
        DefaultSettings
    }
}
