using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace SyleBex.Tests.Ui
{
    /// <summary>
    /// Відповідає з таймера Windows Forms на справжні модальні діалоги, що їх відкриває команда:
    /// кожне нове вікно отримує наступну відповідь з черги. Зайве вікно або не той діалог
    /// закривається як скасоване й записується в проблеми, тож тест не зависає.
    /// </summary>
    internal sealed class DialogAnswers : IDisposable
    {
        private readonly Queue<Func<Form, string>> answers;
        private readonly List<string> problems = new List<string>();
        private readonly Timer timer = new Timer { Interval = 100 };
        private Form answered;

        /// <summary>Запускає таймер на потоці тесту; його тікає модальний цикл діалогу.</summary>
        public DialogAnswers(params Func<Form, string>[] answers)
        {
            this.answers = new Queue<Func<Form, string>>(answers);
            timer.Tick += Tick;
            timer.Start();
        }

        /// <summary>Тексти показаних TaskDialog: «головна вказівка\nтекст».</summary>
        public List<string> Texts { get; } = new List<string>();

        /// <summary>Кожна відповідь дісталася своєму діалогу, зайвих не було.</summary>
        public void AssertAllAnswered()
        {
            Assert.Empty(problems);
            Assert.Empty(answers);
        }

        public void Dispose() => timer.Dispose();

        private void Tick(object sender, EventArgs e)
        {
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.Modal);
            if (form == null || form == answered) return;
            answered = form;
            if (form.Name == "TaskDialog")
                Texts.Add(Find(form, "MainInstruction").Text + "\n" + Find(form, "MainContent").Text);
            string problem = answers.Count > 0 ? answers.Dequeue()(form) : "зайвий діалог «" + form.Text + "»";
            if (problem == null) return;
            problems.Add(problem);
            form.DialogResult = DialogResult.Cancel;
        }

        /// <summary>TaskDialog: натиснути OK (його текст уже в Texts).</summary>
        public static string Ok(Form form) =>
            form.Name == "TaskDialog" ? Press(form.AcceptButton) : "чекали TaskDialog, а відкрито «" + form.Text + "»";

        /// <summary>FileOpenDialog: вписати шлях і натиснути OK; null — скасувати.</summary>
        public static Func<Form, string> File(string path) => form =>
        {
            if (form.Name != "FileOpenDialog") return "чекали FileOpenDialog, а відкрито «" + form.Text + "»";
            if (path == null) return Press(form.CancelButton);
            Find(form, "Path").Text = path;
            Press(form.AcceptButton);
            string error = Find(form, "Error").Text;
            return error.Length == 0 ? null : "FileOpenDialog не прийняв «" + path + "»: " + error;
        };

        /// <summary>FolderBrowserDialog (Mono): задати теку й натиснути OK; null — скасувати.</summary>
        public static Func<Form, string> Folder(string path) => form =>
        {
            // Mono's dialog form holds a tree view whose parentDialog field is the dialog itself;
            // its OK button keeps the SelectedPath set while the form is open.
            TreeView tree = form.Controls.OfType<TreeView>().FirstOrDefault();
            var dialog = tree?.GetType().GetField("parentDialog", BindingFlags.Instance | BindingFlags.NonPublic)
                ?.GetValue(tree) as FolderBrowserDialog;
            if (dialog == null) return "чекали FolderBrowserDialog, а відкрито «" + form.Text + "»";
            if (path == null) return Press(form.CancelButton);
            dialog.SelectedPath = path;
            return Press(form.AcceptButton);
        };

        private static Control Find(Form form, string name) => form.Controls.Find(name, true).Single();

        private static string Press(IButtonControl button)
        {
            button.PerformClick();
            return null;
        }
    }
}
