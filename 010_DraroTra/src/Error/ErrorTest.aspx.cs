/*
 * Page whose load always throws, to exercise the site's error handling.
 */
using System;
using System.Web;

namespace DraroTra.Error
{
    public partial class ErrorTest : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            throw new Exception("test");
        }
    }
}
