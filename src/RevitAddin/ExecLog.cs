using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace SyleBex.RevitAddin
{
    /// <summary>
    /// Журнал кроків збірки з мітками часу: рядки йдуть у <see cref="RfaReportLog"/> і в консоль.
    /// </summary>
    public sealed class ExecLog
    {
        /// <summary>Лічильник часу від створення журналу.</summary>
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        /// <summary>Рядки журналу для самозвіту.</summary>
        public List<string> RfaReportLog { get; } = new List<string>();

        /// <summary>Записує крок з міткою часу.</summary>
        public void Step(string text)
        {
            // D6 pads to at least six digits, so 42 ms gives "[000042 мс]" and longer times simply
            // grow. InvariantCulture keeps the digits the same in every locale.
            string line = "[" + _clock.ElapsedMilliseconds.ToString("D6", CultureInfo.InvariantCulture) + " мс] " + text;
            RfaReportLog.Add(line);
            Console.Out.WriteLine("SyleBex: " + line);
        }
    }
}
