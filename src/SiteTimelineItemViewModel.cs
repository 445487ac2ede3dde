/*
 * Provides view models for site timeline entries. The base class wraps a SiteTimelineItem and
 * exposes its creation time, a delete command that raises Delete for the owner to handle, and an
 * action command with its own text and enabled state. Create picks the note or file subclass by
 * the item's runtime type and falls back to the base class. The note subclass edits its text
 * through a prompt, and the file subclass opens the file at its project path.
 */
using Rendario.Applications.Perseus.Plugin.Cryo.Manager;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.ViewModels;
using System;
using System.IO;
using System.Windows.Input;

namespace Rendario.Applications.Perseus.Plugin.Cryo.ViewModels
{
    public class SiteTimelineItemViewModel : ViewModelBase
    {
        private SiteTimelineItem item;
        private RelayCommand actionCommand;

        private bool actionCommandEnabled = true;
        private string actionText = string.Empty;

        public SiteTimelineItemViewModel(SiteTimelineItem item)
        {
            this.item = item;
        }
        
        private void OnDelete()
        {
            Delete?.Invoke(this, EventArgs.Empty);
        }

        public event EventHandler Delete;

        public SiteTimelineItem Item { get { return item; } }
        
        public DateTime TimeCreated { get { return item.TimeCreated; } }

        /// <summary>
        /// Does nothing in the base class, so plain items get an action command with an empty
        /// ActionText that has no effect.
        /// </summary>
        protected virtual void OnAction()
        {
        }

        /// <summary>
        /// Created on first access, taking its initial can-execute state from ActionCommandEnabled.
        /// </summary>
        public ICommand ActionCommand
        {
            get
            {
                if (actionCommand == null)
                {
                    actionCommand = new RelayCommand(param => OnAction());
                    actionCommand.SetCanExecute(ActionCommandEnabled);

                }

                return actionCommand;
            }
        }


        public bool ActionCommandEnabled
        {
            get
            {
                return actionCommandEnabled;
            }
           // Reads ActionCommand, which creates the command if needed, so the command's
           // can-execute state always follows this value.
           protected set
            {
                if (actionCommandEnabled != value)
                {
                    actionCommandEnabled = value;
                    (ActionCommand as RelayCommand).SetCanExecute(value);
                    OnPropertyChanged("ActionCommandEnabled");
                }
            }
        }

        public string ActionText
        {
            get
            {
                return actionText;
            }
            protected set
            {
                if (actionText != value)
                {
                    actionText = value;
                    OnPropertyChanged("ActionText");
                }
            }
        }

        private RelayCommand deleteCommand;

        public ICommand DeleteCommand
        {
            get
            {
                if (this.deleteCommand == null)
                {
                    this.deleteCommand = new RelayCommand(param => OnDelete());
                    this.deleteCommand.SetCanExecute(true); // always delete button is enabled
                }
                return this.deleteCommand;
            }
        }

        /// <summary>
        /// Checks the note type first and then the file type; any other item gets the base view
        /// model.
        /// </summary>
        public static SiteTimelineItemViewModel Create(SiteTimelineItem item, IProject project, IDialogService dialogService)
        {
            if (item is SiteTimelineNote)
            {
                return new SiteTimelineNoteViewModel((SiteTimelineNote)item, dialogService);
            }
            else if (item is SiteTimelineFile)
            {
                return new SiteTimelineFileViewModel((SiteTimelineFile)item, project, dialogService);
            }
            return new SiteTimelineItemViewModel(item);
        }

    }

    public class SiteTimelineNoteViewModel : SiteTimelineItemViewModel
    {
        /// <summary>
        /// A typed reference to the same item held by the base class, used to reach Note.
        /// </summary>
        private SiteTimelineNote item;
        private IDialogService dialogService;
        public SiteTimelineNoteViewModel(SiteTimelineNote item, IDialogService dialogService) : base(item)
        {
            this.item = item;
            this.dialogService = dialogService;
            this.ActionText = "Edit";
        }

        protected override void OnAction()
        {
            // Edit this note
            var result = this.dialogService.PromptForString("Note", "Type your note:", item.Note, false, 300, 100, true);
            // Only an Ok result writes the text back. Raising "Note" makes bound views re-read the
            // Note property, which reads straight from the item.
            if (result.Result == Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result.Ok)
            {
                item.Note = result.Value;
                OnPropertyChanged("Note");
            }
        }
        
        public string Note => item.Note;       
    }

    public class SiteTimelineFileViewModel : SiteTimelineItemViewModel
    {
        SiteTimelineFile item;
        IProject project;
        IDialogService dialogService;
        public SiteTimelineFileViewModel(SiteTimelineFile item, IProject project, IDialogService dialogService) : base(item)
        {
            this.item = item;
            this.project = project;
            this.dialogService = dialogService;
            this.ActionText = "View";
            // The field already defaults to true, so this assignment leaves it unchanged and
            // raises nothing.
            ActionCommandEnabled = true;
        }

        /// <summary>
        /// Path.Combine returns PathInProject unchanged when it is rooted. Any exception from
        /// Process.Start, such as a missing file, is logged and shown, and the view model stays
        /// usable.
        /// </summary>
        protected override void OnAction()
        {
            // View this file
            string path = Path.Combine(project.FileSystemLocation, item.PathInProject);
            try
            {
                System.Diagnostics.Process.Start(path);

            }
            catch (Exception exc)
            {
                Maps.Logging.Log.WriteException("Error trying to open file " + path, "InternalError", "SiteTimelineFileViewModel", exc);
                this.dialogService.ShowMessage("Error", "Failed to open file\n" + path + "\nPlease check if the image still exists", Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset.Ok, Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon.Error);
            }
        }

        public string PathInProject => item.PathInProject;

        /// <summary>
        /// Takes only the last path segment of PathInProject.
        /// </summary>
        public string Filename => Path.GetFileName(item.PathInProject);
    }

}
