/*
 * Computes the site root without a trailing slash for the markup, so a root of "/" becomes "".
 */
using System;
using System.Web.UI;

namespace DraroTra
{
  public partial class Contact : Page
  {
    public string urlPrefix;

    protected void Page_Load(object sender, EventArgs e)
    {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
    }
  }
}
