// Stand-in for Telerik's rich text box (Telerik.Windows.Controls.RadRichTextBox) and its commands: holds a document and pastes into it.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Telerik.Windows.Documents.FormatProviders.Txt;
using Telerik.Windows.Documents.Model;
using Telerik.Windows.Documents.RichTextBoxCommands;

namespace Telerik.Windows.Controls
{
    public class RadRichTextBox : Control
    {
        private RadDocument document;

        /// <summary>
        /// The control has no template, so unlike Telerik's box it draws nothing and takes no
        /// typing; its document changes only through code and the paste command.
        /// </summary>
        public RadRichTextBox()
        {
            Focusable = true;
            Commands = new RichTextBoxCommandCollection(this);
            Document = new RadDocument();
            CommandBindings.Add(new CommandBinding(ApplicationCommands.Paste, (s, e) => Commands.PasteCommand.Execute(null)));
        }

        /// <summary>Raised when the document is replaced and whenever its content is edited through the box or the document.</summary>
        public event EventHandler DocumentContentChanged;

        /// <summary>Raised before a command runs; setting Cancel stops it.</summary>
        public event EventHandler<CommandExecutingEventArgs> CommandExecuting;

        /// <summary>The commands a ribbon binds to.</summary>
        public RichTextBoxCommandCollection Commands { get; private set; }

        public RadDocument Document
        {
            get { return document; }
            set
            {
                if (document != null)
                    document.DocumentContentChanged -= OnDocumentContentChanged;
                document = value ?? new RadDocument();
                document.DocumentContentChanged += OnDocumentContentChanged;
                OnDocumentContentChanged(document, EventArgs.Empty);
            }
        }

        public void InsertFragment(DocumentFragment fragment)
        {
            Document.InsertFragment(fragment);
        }

        internal void Execute(ICommand command, object parameter, Action action)
        {
            var e = new CommandExecutingEventArgs(command, parameter);
            CommandExecuting?.Invoke(this, e);
            if (!e.Cancel)
                action();
        }

        /// <summary>The built-in paste: the clipboard's text at the caret.</summary>
        internal void PasteText()
        {
            // Only plain text is taken from the clipboard, whereas Telerik's paste also reads
            // richer clipboard formats such as RTF and HTML.
            string text = Clipboard.GetText();
            if (!string.IsNullOrEmpty(text))
                InsertFragment(new DocumentFragment(new TxtFormatProvider().Import(text)));
        }

        private void OnDocumentContentChanged(object sender, EventArgs e)
        {
            DocumentContentChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Telerik.Windows.Documents.RichTextBoxCommands
{
    public class CommandExecutingEventArgs : CancelEventArgs
    {
        public CommandExecutingEventArgs(ICommand command, object commandParameter)
        {
            Command = command;
            CommandParameter = commandParameter;
        }

        public ICommand Command { get; private set; }

        public object CommandParameter { get; private set; }
    }

    public class RichTextBoxCommandCollection
    {
        internal RichTextBoxCommandCollection(Telerik.Windows.Controls.RadRichTextBox owner)
        {
            PasteCommand = new PasteCommand(owner);
        }

        public PasteCommand PasteCommand { get; private set; }
    }

    public class PasteCommand : ICommand
    {
        private readonly Telerik.Windows.Controls.RadRichTextBox owner;

        internal PasteCommand(Telerik.Windows.Controls.RadRichTextBox owner)
        {
            this.owner = owner;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            owner.Execute(this, parameter, owner.PasteText);
        }
    }
}
