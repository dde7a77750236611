// Part of the Revit stand-in (RevitAPIUI.dll): FileOpenDialog as a modal Windows Forms dialog,
// and ModelPath for the file it returns.

using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.UI
{
    /// <summary>Чим закінчився діалог вибору.</summary>
    public enum ItemSelectionDialogResult
    {
        Canceled,
        Confirmed,
        Failed,
    }

    /// <summary>
    /// Вибір одного наявного локального файла за фільтром «Опис|*.ext[;*.ext2]|…».
    /// Вікно — форма «FileOpenDialog»: поле шляху «Path», напис фільтра «Filter»,
    /// напис помилки «Error», кнопки «Browse», «Ok», «Cancel».
    /// </summary>
    public class FileOpenDialog
    {
        private readonly string filter;
        private string selected;

        /// <summary>Діалог із фільтром у форматі Windows Forms.</summary>
        public FileOpenDialog(string filter)
        {
            string[] parts = (filter ?? "").Split('|');
            if (parts.Length < 2 || parts.Length % 2 != 0)
                throw new Autodesk.Revit.Exceptions.ArgumentException("Фільтр «" + filter + "» не має вигляду «Опис|*.ext».");
            this.filter = filter;
        }

        /// <summary>Заголовок вікна.</summary>
        public string Title { get; set; }

        /// <summary>Показує діалог; Confirmed — лише з наявним файлом, що підходить під фільтр.</summary>
        public ItemSelectionDialogResult Show()
        {
            selected = null;
            string[] parts = filter.Split('|');
            string[] patterns = parts.Where((p, i) => i % 2 == 1).SelectMany(p => p.Split(';')).ToArray();
            var descriptions = string.Join("; ", parts.Where((p, i) => i % 2 == 0));

            using var form = new Form
            {
                Name = "FileOpenDialog",
                Text = Title ?? "Відкрити",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new System.Drawing.Size(560, 130),
            };
            var path = new TextBox { Name = "Path", Left = 12, Top = 32, Width = 490 };
            var browse = new Button { Name = "Browse", Text = "…", Left = 508, Top = 30, Width = 40 };
            var ok = new Button { Name = "Ok", Text = "Відкрити", Left = 376, Top = 92, Width = 84 };
            var cancel = new Button { Name = "Cancel", Text = "Скасувати", Left = 466, Top = 92, Width = 84, DialogResult = DialogResult.Cancel };
            var error = new Label { Name = "Error", Left = 12, Top = 60, Width = 536, ForeColor = System.Drawing.Color.DarkRed };
            form.Controls.AddRange(new Control[]
            {
                new Label { Name = "Filter", Text = "Файл: " + descriptions, Left = 12, Top = 10, Width = 536 },
                path, browse, error, ok, cancel,
            });
            form.AcceptButton = ok;
            form.CancelButton = cancel;

            browse.Click += (s, e) =>
            {
                using var pick = new OpenFileDialog { Filter = filter, Title = form.Text, CheckFileExists = true };
                if (pick.ShowDialog(form) == DialogResult.OK) path.Text = pick.FileName;
            };
            ok.Click += (s, e) =>
            {
                string full = path.Text.Trim();
                if (full.Length == 0 || !File.Exists(full)) error.Text = "Файла «" + full + "» немає.";
                else if (!patterns.Any(p => Matches(Path.GetFileName(full), p.Trim()))) error.Text = "Файл не підходить під фільтр " + string.Join(";", patterns) + ".";
                else { selected = Path.GetFullPath(full); form.DialogResult = DialogResult.OK; return; }
                path.Focus();
                path.SelectAll();
            };
            return form.ShowDialog(TaskDialog.Owner()) == DialogResult.OK
                ? ItemSelectionDialogResult.Confirmed
                : ItemSelectionDialogResult.Canceled;
        }

        /// <summary>Обраний файл після Confirmed; інакше null.</summary>
        public ModelPath GetSelectedModelPath() => selected != null ? new ModelPath(selected) : null;

        // "*.json" and the like, case-insensitive as on Windows.
        private static bool Matches(string fileName, string pattern) =>
            Regex.IsMatch(fileName, "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                          RegexOptions.IgnoreCase);
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>Шлях до моделі; тут — лише локальний файл.</summary>
    public class ModelPath
    {
        internal ModelPath(string path) { UserVisiblePath = path; }

        internal string UserVisiblePath { get; }
    }

    /// <summary>Перетворення шляхів моделей.</summary>
    public static class ModelPathUtils
    {
        /// <summary>Шлях, як його бачить користувач (для локального файла — повний шлях).</summary>
        public static string ConvertModelPathToUserVisiblePath(ModelPath path) =>
            (path ?? throw new ArgumentNullException(nameof(path))).UserVisiblePath;
    }
}
