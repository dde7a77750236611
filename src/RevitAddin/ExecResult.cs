using SyleBex.Domain.Bim.Rfa.Recipe;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Результат прогону рецепта.
    /// </summary>
    public sealed class ExecResult
    {
        /// <summary>Шлях до зібраного сімейства.</summary>
        public string RfaPath { get; set; }
        /// <summary>Шлях до самозвіту.</summary>
        public string ReportPath { get; set; }
        /// <summary>Самозвіт.</summary>
        public RfaReport Report { get; set; }
        /// <summary>Текст помилки.</summary>
        public string Error { get; set; }
        /// <summary>Тека результату.</summary>
        public string Folder { get; set; } = "";
    }
}
