/*
 * Sets public fields that the page markup reads: the root URL prefix and Global's build date and
 * version.
 */
using System;
using System.Web.UI;
using DraroTra.Models;

namespace DraroTra
{
  public partial class About : Page
  {
    public string BuildDate;
    public string BuildVersion;

    public string urlPrefix;

    protected void Page_Load(object sender, EventArgs e)
    {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd('/');
      // The "R" format gives the RFC 1123 pattern.
      BuildDate = Global.BuildDateUtc.ToString("R");
      BuildVersion = Global.BuildVersion.ToString();
    }
  }
}
