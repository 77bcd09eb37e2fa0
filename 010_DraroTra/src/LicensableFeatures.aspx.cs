/*
 * Page class whose only member is a public boolean canEdit, which defaults to false.
 */
using System.Web.UI;

namespace DraroTra
{
  public partial class LicensableFeatures : Page
  {
    public bool canEdit;
  }
}
