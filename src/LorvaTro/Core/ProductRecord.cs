using System.Runtime.Serialization;

namespace LorvaTro.Core
{
    /// <summary>
    /// Плагин, как его описывает сервер.
    /// </summary>
    [DataContract]
    public class ProductRecord
    {
        [DataMember(Order = 1)]
        public int Id { get; set; }

        /// <summary>Код плагина: имя DLL и ключ в PluginNames.</summary>
        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string BundleName { get; set; }

        [DataMember(Order = 4)]
        public string Description { get; set; }

        /// <summary>Обязательный плагин: ставится сам.</summary>
        [DataMember(Order = 5)]
        public bool InstalledByDefault { get; set; }
    }
}
