// Part of the Revit stand-in (RevitAPIUI.dll): TaskDialog as a modal Windows Forms dialog.

using System.Drawing;
using System.Windows.Forms;

namespace Autodesk.Revit.UI
{
    /// <summary>Якою кнопкою закрито TaskDialog.</summary>
    public enum TaskDialogResult
    {
        None,
        Ok,
        Close,
    }

    /// <summary>
    /// Модальне повідомлення: заголовок вікна, головна вказівка, текст і кнопка OK.
    /// Вікно — форма «TaskDialog» з написами «MainInstruction», «MainContent» і кнопкою «Ok».
    /// </summary>
    public class TaskDialog
    {
        /// <summary>Діалог із заголовком вікна title.</summary>
        public TaskDialog(string title) { Title = title; }

        /// <summary>Заголовок вікна.</summary>
        public string Title { get; set; }

        /// <summary>Головна вказівка (великим шрифтом).</summary>
        public string MainInstruction { get; set; }

        /// <summary>Текст під вказівкою.</summary>
        public string MainContent { get; set; }

        /// <summary>Показує діалог і чекає, доки його закриють.</summary>
        public TaskDialogResult Show()
        {
            using var form = new Form
            {
                Name = "TaskDialog",
                Text = Title ?? "",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(12),
                MinimumSize = new Size(360, 0),
            };
            var layout = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Dock = DockStyle.Fill,
            };
            var instruction = Text("MainInstruction", MainInstruction);
            instruction.Font = new Font(form.Font.FontFamily, form.Font.Size * 1.3f, FontStyle.Bold);
            instruction.ForeColor = Color.FromArgb(0, 51, 153);
            var ok = new Button { Name = "Ok", Text = "OK", DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
            layout.Controls.Add(instruction);
            layout.Controls.Add(Text("MainContent", MainContent));
            layout.Controls.Add(ok);
            form.Controls.Add(layout);
            form.AcceptButton = ok;
            form.CancelButton = ok;
            return form.ShowDialog(Owner()) == DialogResult.OK ? TaskDialogResult.Ok : TaskDialogResult.Close;
        }

        /// <summary>Показує повідомлення із заголовком вікна title і головною вказівкою.</summary>
        public static TaskDialogResult Show(string title, string mainInstruction) =>
            new TaskDialog(title) { MainInstruction = mainInstruction }.Show();

        private static Label Text(string name, string text) => new Label
        {
            Name = name,
            Text = text ?? "",
            Visible = !string.IsNullOrEmpty(text),
            AutoSize = true,
            MaximumSize = new Size(640, 0),
            Margin = new Padding(0, 0, 0, 12),
        };

        /// <summary>Активне вікно застосунку (стрічка хоста), над яким стане діалог; або null.</summary>
        internal static IWin32Window Owner() => Form.ActiveForm;
    }
}
