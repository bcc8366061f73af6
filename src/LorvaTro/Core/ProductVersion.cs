using System.Runtime.Serialization;

namespace LorvaTro.Core
{
    /// <summary>
    /// Выпущенная версия плагина. Чем больше Id, тем новее.
    /// </summary>
    [DataContract]
    public class ProductVersion
    {
        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public string DisplayName { get; set; }
    }
}
