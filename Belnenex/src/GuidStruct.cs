namespace Belnenex
{
    /// <summary>
    /// Request body that carries the system GUID alone.
    /// </summary>
    public class GuidStruct
    {
        public string Guid { get; set; }
    }
}
