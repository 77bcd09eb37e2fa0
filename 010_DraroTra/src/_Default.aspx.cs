/*
 * Page whose load redirects each request to ~/ARWebServer/.
 */
using System;
using System.Web.UI;

namespace DraroTra
{
  public partial class _Default : Page
  {
    public string urlPrefix;
    protected void Page_Load(object sender, EventArgs e)
    {      
      this.urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
      // Passing false avoids a ThreadAbortException, and CompleteRequest then skips the remaining
      // pipeline events.
      Response.Redirect("~/ARWebServer/", false);
      this.Context.ApplicationInstance.CompleteRequest();

    }
  }
}
