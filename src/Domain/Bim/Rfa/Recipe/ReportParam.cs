using System.Runtime.Serialization;

namespace SyleBex.Domain.Bim.Rfa.Recipe
{
    /// <summary>
    /// Один параметр сімейства для самозвіту: назва, ознаки спільного параметра й параметра
    /// екземпляра, тип даних, збережене значення та (за наявності) формула.
    /// </summary>
    [DataContract]
    public sealed class ReportParam
    {
        /// <summary>Ім'я параметра.</summary>
        [DataMember(Order = 1)]
        public string Name { get; set; } = "";

        /// <summary>true — спільний параметр.</summary>
        [DataMember(Order = 2)]
        public bool IsShared { get; set; }

        /// <summary>GUID спільного параметра.</summary>
        [DataMember(Order = 3)]
        public string Guid { get; set; }

        /// <summary>true — параметр екземпляра, false — типу.</summary>
        [DataMember(Order = 4)]
        public bool IsInstance { get; set; }

        /// <summary>Тип даних параметра.</summary>
        [DataMember(Order = 5)]
        public string DataType { get; set; } = "";

        /// <summary>Збережене у сімействі значення.</summary>
        [DataMember(Order = 6)]
        public string Value { get; set; } = "";

        /// <summary>Формула параметра; не пишеться, якщо її немає.</summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        public string Formula { get; set; }
    }
}
