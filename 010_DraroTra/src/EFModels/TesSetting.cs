/*
 * Named setting row holding an id, a name and a string value.
 */
namespace DraroTra.EFModels
{
    public class TesSetting
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
