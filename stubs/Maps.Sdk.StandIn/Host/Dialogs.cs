// Part of the MAPS stand-in host: dialogs that show nothing and record what they were asked; the answers they give
// are set beforehand by the caller (by default, OK to a message box and no file or folder chosen).
using System;
using System.Collections.Concurrent;
using System.Threading;
using Maps.Plugins.Interfaces.Services.DialogFactoryService;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.ProgressDialog.Contents;
using Maps.Plugins.Interfaces.Services.DialogService;

namespace Maps.Sdk.StandIn.Host
{
    public class DialogService : IDialogService
    {
        /// <summary>Messages shown, as "title: message".</summary>
        public ConcurrentQueue<string> Messages { get; } = new ConcurrentQueue<string>();
        public ConcurrentQueue<IDialogViewModel> CustomDialogs { get; } = new ConcurrentQueue<IDialogViewModel>();

        /// <summary>The file the next open-file prompt answers; none cancels it.</summary>
        public string FileToOpen { get; set; }

        /// <summary>The folder the next folder prompt answers; none cancels it.</summary>
        public string FolderToChoose { get; set; }

        public void ShowMessage(string title, string message, ButtonPreset buttons, DialogIcon icon) => Messages.Enqueue(title + ": " + message);

        public void ShowUnexpectedError(string message) => Messages.Enqueue("Unexpected error: " + message);

        public void ShowCustomDialog(IDialogViewModel dialog) => CustomDialogs.Enqueue(dialog);

        public FilePromptResults PromptForOpenFile(string title, string initialDirectory, string fileName = null, string extensionFilter = null, string defaultExtension = null) =>
            new FilePromptResults { Result = FileToOpen != null ? Result.OK : Result.Cancel, SelectedFilename = FileToOpen };

        public DirectoryPromptResults PromptForDirectory(string selectedPath, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder) =>
            new DirectoryPromptResults { Result = FolderToChoose != null ? Result.OK : Result.Cancel, SelectedPath = FolderToChoose };
    }

    public class DialogFactoryService : IDialogFactoryService
    {
        /// <summary>The button the next message boxes are closed with.</summary>
        public Result MessageBoxAnswer { get; set; } = Result.OK;

        public ConcurrentQueue<IDialogViewModel> Created { get; } = new ConcurrentQueue<IDialogViewModel>();

        public IMessageBoxDialogViewModel<ISimpleMessageContentViewModel> CreateSimpleMessageBoxDialog(string title, string message, ButtonPreset buttons, DialogIcon icon = DialogIcon.Information) =>
            Record(new MessageBoxDialog(title, message, MessageBoxAnswer));

        public IProgressDialogViewModel<IProgressContentViewModel> CreateProgressDialog(string title, string description) =>
            Record(new ProgressDialog(title, description));

        public IDialogViewModel CreateCustomContentDialog(string title, object content, object alignContentInDialogBottom = null, bool showCancelButton = false) =>
            Record(new CustomDialog(title, content));

        private T Record<T>(T dialog) where T : IDialogViewModel
        {
            Created.Enqueue(dialog);
            return dialog;
        }
    }

    public class MessageBoxDialog : IMessageBoxDialogViewModel<ISimpleMessageContentViewModel>, ISimpleMessageContentViewModel
    {
        private readonly Result answer;

        public MessageBoxDialog(string title, string message, Result answer)
        {
            Title = title;
            Message = message;
            this.answer = answer;
        }

        public string Title { get; }
        public string Message { get; }
        public ISimpleMessageContentViewModel Content => this;
        public bool IsModal { get; set; }
        public bool IsNotAgainVisible { get; set; }
        public bool IsNotAgainChecked { get; set; }
        public Result Result { get; private set; }

        public void ShowDialog() => Result = answer;
    }

    public class ProgressDialog : IProgressDialogViewModel<IProgressContentViewModel>, IProgressContentViewModel
    {
        public ProgressDialog(string title, string description)
        {
            Title = title;
            Description = description;
        }

        public string Title { get; }
        public string Description { get; set; }
        public int Percentage { get; private set; }
        public IProgressContentViewModel Content => this;
        public bool CancelOnClose { get; set; }
        public CancellationToken CancellationToken => CancellationToken.None;

        public void ShowDialog()
        {
        }

        public void UpdateProgress(int percentage) => Percentage = percentage;

        public void Dispose()
        {
        }
    }

    public class CustomDialog : IDialogViewModel
    {
        public CustomDialog(string title, object content)
        {
            Title = title;
            Content = content;
        }

        public string Title { get; }
        public object Content { get; }

        public void ShowDialog()
        {
        }
    }
}
