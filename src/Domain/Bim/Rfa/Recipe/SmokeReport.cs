using System.Runtime.Serialization;

namespace SyleBex.Domain.Bim.Rfa.Recipe
{
    /// <summary>
    /// Результат перевірки сімейства в перевірочному проєкті: статус, причина, чи підключено
    /// повітропровід, чи записано IFC, та виміряні габарити повітроводу.
    /// </summary>
    [DataContract]
    public sealed class SmokeReport
    {
        /// <summary>ok | failed | skipped.</summary>
        [DataMember(Order = 1)]
        public string Status { get; set; } = "";

        /// <summary>Чому перевірка не вдалась або була пропущена.</summary>
        [DataMember(Order = 2)]
        public string Reason { get; set; } = "";

        /// <summary>Чи підключено повітропровід. Null — не визначено.</summary>
        [DataMember(Order = 3)]
        public bool? IsConnected { get; set; }

        /// <summary>Чи записано IFC.</summary>
        [DataMember(Order = 4)]
        public bool? IfcWritten { get; set; }

        /// <summary>Габаритна рамка повітроводу, мм.</summary>
        [DataMember(Order = 5, EmitDefaultValue = false)]
        public double[] DuctBboxMm { get; set; }

        /// <summary>Ширина повітроводу, мм.</summary>
        [DataMember(Order = 6, EmitDefaultValue = false)]
        public double? DuctWidthMm { get; set; }

        /// <summary>Висота повітроводу, мм.</summary>
        [DataMember(Order = 7, EmitDefaultValue = false)]
        public double? DuctHeightMm { get; set; }

        /// <summary>Діаметр повітроводу, мм.</summary>
        [DataMember(Order = 8, EmitDefaultValue = false)]
        public double? DuctDiameterMm { get; set; }
    }
}
