using FlexNet.Licensing.Core;
using Newtonsoft.Json;
using QRCoder;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web.Http;
using DraroTra.EFContext.Application;
using DraroTra.EFContext.Licensing;
using DraroTra.EFModels.Licensing;
using DraroTra.Logic;
namespace DraroTra.Controllers
{
    public partial class LicensesController : ApiController
    {
    }

}
