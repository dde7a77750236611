using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Збирач помилок і попереджень Revit для транзакції збірки: кожне повідомлення пишеться
    /// в журнал; попередження видаляються, помилки ведуть до відкату транзакції.
    /// </summary>
    internal sealed class FailureCollector : IFailuresPreprocessor
    {
        private readonly List<string> _sink;
        private readonly string _stage;

        public FailureCollector(List<string> sink, string stage)
        {
            _sink = sink;
            _stage = stage;
        }

        /// <summary>true — була хоча б одна помилка.</summary>
        public bool HadErrors { get; private set; }

        /// <inheritdoc />
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
        {
            FailureProcessingResult result = FailureProcessingResult.Continue;
            foreach (FailureMessageAccessor m in failuresAccessor.GetFailureMessages())
            {
                FailureSeverity severity = m.GetSeverity();
                // Every message is logged before its severity is handled, with the stage prefix
                // that Commit later filters on.
                _sink.Add(_stage + ": " + severity + ": " + m.GetDescriptionText());

                if (severity == FailureSeverity.Warning)
                {
                    failuresAccessor.DeleteWarning(m);
                }
                else
                {
                    HadErrors = true;
                    // Once rollback is chosen it stays, even if later messages are only warnings.
                    // The loop goes on so that every message is still logged.
                    result = FailureProcessingResult.ProceedWithRollBack;
                }
            }

            return result;
        }

        /// <summary>
        /// Стартує транзакцію з цим збирачем як обробником помилок.
        /// </summary>
        public static Transaction Start(Document doc, string name, FailureCollector collector)
        {
            var t = new Transaction(doc, name);
            FailureHandlingOptions options = t.GetFailureHandlingOptions();
            options.SetFailuresPreprocessor(collector);
            // The failures of a rolled-back transaction are cleared rather than kept after it.
            options.SetClearAfterRollback(true);
            t.SetFailureHandlingOptions(options);
            t.Start();
            return t;
        }

        /// <summary>Фіксує транзакцію; якщо її відкочено або були помилки — кидає RecipeException.</summary>
        public void Commit(Transaction t)
        {
            TransactionStatus status = t.Commit();
            // A non-committed status or any recorded error throws. The message gathers only sink
            // lines that start with this stage's name, since the sink may hold lines from other
            // stages.
            if (status != TransactionStatus.Committed || HadErrors)
                throw new RecipeException(_stage + ": Revit відкотив транзакцію (" + status + "). "
                    + string.Join(" | ", _sink.Where(s => s.StartsWith(_stage, StringComparison.Ordinal))));
        }
    }
}
