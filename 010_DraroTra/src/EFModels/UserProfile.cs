/*
 * Profile row keyed by Id with contact, company, department and email details, avatar fields
 * including a 3D avatar and colour, and a country code.
 */
namespace DraroTra.EFModels
{
    public class UserProfile
    {
        public string Id { get; set; }
        public string ContactName { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string EmailAddress { get; set; }
        public string Avatar { get; set; }
        public string Avatar3D { get; set; }
        public string Avatar3DColour { get; set; }
        public string CountryCode { get; set; }
    }
}
