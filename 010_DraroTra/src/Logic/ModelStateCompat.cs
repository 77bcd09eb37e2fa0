using System;
using System.Runtime.CompilerServices;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace DraroTra.Logic
{
    /// <summary>
    /// Page.ModelState is missing from Mono's System.Web: there a model error is added as a failed
    /// validator, which the page's ValidationSummary lists.
    /// </summary>
    public static class ModelStateCompat
    {
        public static void AddModelError(Page page, string error)
        {
            try
            {
                AddToModelState(page, error);
            }
            catch (MissingMethodException)
            {
                page.Validators.Add(new CustomValidator { IsValid = false, ErrorMessage = error });
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddToModelState(Page page, string error)
        {
            page.ModelState.AddModelError("", error);
        }
    }
}
