// Stand-in for DotNetNuke: the CSS and script include controls, only the members the module calls.
using System.Collections.Generic;
using System.Text;
using System.Web;
using System.Web.UI;

namespace DotNetNuke.Web.Client.ClientResourceManagement
{
    /// <summary>
    /// ForceProvider and Priority are only stored in this stub. In DNN they choose where the
    /// include is written and in what order.
    /// </summary>
    public abstract class ClientResourceInclude : Control
    {
        public string ForceProvider { get; set; }
        public int Priority { get; set; }
        public string FilePath { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> HtmlAttributes { get; } = new Dictionary<string, string>();

        protected string Url => FilePath != null && FilePath.StartsWith("~") ? VirtualPathUtility.ToAbsolute(FilePath) : FilePath;

        protected string Attributes
        {
            get
            {
                var text = new StringBuilder();
                foreach (var attribute in HtmlAttributes)
                {
                    text.Append(' ').Append(attribute.Key).Append("=\"").Append(HttpUtility.HtmlAttributeEncode(attribute.Value)).Append('"');
                }
                return text.ToString();
            }
        }
    }

    public class DnnCssInclude : ClientResourceInclude
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<link href=\"" + HttpUtility.HtmlAttributeEncode(Url) + "\" type=\"text/css\" rel=\"stylesheet\"" + Attributes + " />");
        }
    }

    public class DnnJsInclude : ClientResourceInclude
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<script src=\"" + HttpUtility.HtmlAttributeEncode(Url) + "\" type=\"text/javascript\"" + Attributes + "></script>");
        }
    }
}
