using System.Web.Http;

namespace DraroTra.Controllers
{
    public partial class VRDataController : ApiController
    {
    }
}
