/*
 * Redirects to the Guides page unless the query string has an id key, matched case-insensitively,
 * with at least one value.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Web.UI;

namespace DraroTra.ARWebServer.Data {
  public partial class EditGuide : System.Web.UI.Page {
    public string urlPrefix;

    protected void Page_Load( object sender, EventArgs e ) {
      urlPrefix = this.Page.ResolveClientUrl("~").TrimEnd( '/' );

      var idKey = Request.QueryString.AllKeys.Where( a => string.Compare(a, "id", true) == 0 ).FirstOrDefault();
      bool badConfig = false;
      if( idKey == null ) {
        badConfig = true;
      }
      else {
        var idVals = Request.QueryString.GetValues( idKey );
        if( idVals == null || idVals.Length == 0 ) {
          badConfig = true;
        }
      }
      // endResponse true ends the request here, so nothing after the redirect runs.
      if( badConfig ) {
        Response.Redirect( "~/ARWebServer/Data/Guides", true );
      }
    }
  }
}
