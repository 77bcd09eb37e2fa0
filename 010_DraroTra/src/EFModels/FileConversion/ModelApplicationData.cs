namespace DraroTra.EFModels.FileConversion
{
    /// <summary>
    /// Application metadata sent with a converted model, kept by model name as a JSON list of
    /// MetadataKeyValueItem.
    /// </summary>
    public class ModelApplicationData
    {
        public int Id { get; set; }
        public string ModelName { get; set; }
        public string Data { get; set; }
    }

    /// <summary>
    /// One key, value and type entry of ModelApplicationData.Data.
    /// </summary>
    public class MetadataKeyValueItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
    }
}
