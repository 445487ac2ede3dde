// Stand-in for the host application's dialogs: it prints every message and prompt, keeps them in a list,
// and answers from a queue that the host fills, else from ReadAnswer (else Cancel, or No for Yes/No).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogService;
using Rendario.Applications.Perseus.Base.Interfaces;
using Color = System.Windows.Media.Color;

namespace Maps.Host
{
    public class DialogService : IDialogService, IDialogFactoryService
    {
        private readonly TextWriter output;
        private readonly Queue<KeyValuePair<MessageDialog.Result, string>> answers = new Queue<KeyValuePair<MessageDialog.Result, string>>();

        public DialogService(TextWriter output)
        {
            this.output = output;
        }

        public List<string> Shown { get; } = new List<string>();

        /// <summary>Shows the content of a custom dialog; it returns when the dialog is done.</summary>
        public Action<object> CustomContentHandler { get; set; }

        /// <summary>Queues the answer to the next dialog that takes one; text is a note, a path or a colour #AARRGGBB.</summary>
        public void Answer(MessageDialog.Result result, string text = null)
        {
            lock (answers)
            {
                answers.Enqueue(new KeyValuePair<MessageDialog.Result, string>(result, text));
            }
        }

        /// <summary>Where no answer is queued, gives the user's answer as a line "ok|cancel|yes|no [text]".</summary>
        public Func<string> ReadAnswer { get; set; }

        public static Color ParseColor(string text)
        {
            uint argb = uint.Parse(text.TrimStart('#'), NumberStyles.HexNumber);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        public MessageDialog.Result ShowMessage(string title, string text, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon)
        {
            if (buttons == MessageDialog.ButtonPreset.Ok)
            {
                Show(icon + " '" + title + "': " + text);
                return MessageDialog.Result.Ok;
            }
            return Ask(buttons + " '" + title + "': " + text, buttons == MessageDialog.ButtonPreset.YesNo ? MessageDialog.Result.No : MessageDialog.Result.Cancel).Key;
        }

        public void ShowUnexpectedError(string text) => Show("Unexpected error: " + text);

        public ColorPromptResults PromptForColor(Color initialColor)
        {
            var answer = Ask("Colour prompt, now " + initialColor, MessageDialog.Result.Cancel);
            return new ColorPromptResults { Result = answer.Key, Color = answer.Value == null ? initialColor : ParseColor(answer.Value) };
        }

        public DirectoryPromptResults PromptForDirectory(string initialDirectory, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder)
        {
            var answer = Ask("Directory prompt: " + description, MessageDialog.Result.Cancel);
            return new DirectoryPromptResults { Result = answer.Key, SelectedPath = answer.Value };
        }

        public StringPromptResults PromptForString(string title, string text, string initialValue, bool isPassword, int width, int height, bool multiline)
        {
            var answer = Ask("Text prompt '" + title + "': " + text, MessageDialog.Result.Cancel);
            return new StringPromptResults { Result = answer.Key, Value = answer.Value };
        }

        public FilePromptResults PromptForOpenFile(string title, string initialDirectory, string fileName, string filter, string defaultExtension)
        {
            var answer = Ask("File prompt: " + title, MessageDialog.Result.Cancel);
            return new FilePromptResults { Result = answer.Key, SelectedFilename = answer.Value };
        }

        public void ShowCustomContentDialog(string title, object content, bool modal)
        {
            Show("Dialog '" + title + "' opened");
            CustomContentHandler?.Invoke(content);
            if (content is IClosing closing && closing.IsClosing)
            {
                closing.SetClosed();
            }
            Show("Dialog '" + title + "' closed");
        }

        public IProgressDialog CreateProgressDialog(string title, string text) => new ProgressDialog(this, "Progress '" + title + "': " + text);

        private void Show(string line)
        {
            lock (answers)
            {
                Shown.Add(line);
                output.WriteLine(line);
            }
        }

        private KeyValuePair<MessageDialog.Result, string> Ask(string line, MessageDialog.Result unanswered)
        {
            lock (answers)
            {
                Show(line);
                var answer = answers.Count > 0 ? answers.Dequeue() : ReadAnswer == null ? new KeyValuePair<MessageDialog.Result, string>(unanswered, null) : ParseAnswer(ReadAnswer(), unanswered);
                Show("  -> " + answer.Key + (answer.Value == null ? "" : " " + answer.Value));
                return answer;
            }
        }

        /// <summary>A line that does not start with ok, cancel, yes or no counts as unanswered.</summary>
        private static KeyValuePair<MessageDialog.Result, string> ParseAnswer(string line, MessageDialog.Result unanswered)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, 2);
            if (!new[] { "ok", "cancel", "yes", "no" }.Contains(words[0].ToLowerInvariant()))
            {
                return new KeyValuePair<MessageDialog.Result, string>(unanswered, null);
            }
            return new KeyValuePair<MessageDialog.Result, string>((MessageDialog.Result)Enum.Parse(typeof(MessageDialog.Result), words[0], true), words.Length > 1 ? words[1].Trim() : null);
        }

        private class ProgressDialog : IProgressDialog
        {
            private readonly DialogService owner;
            private readonly string text;

            public ProgressDialog(DialogService owner, string text)
            {
                this.owner = owner;
                this.text = text;
            }

            public bool IsCancelVisible { private get; set; }

            public void ShowDialog() => owner.Show(text + " shown");

            public void Close() => owner.Show(text + " closed");
        }
    }
}
