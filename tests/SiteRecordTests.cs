/*
 * Checks a site's status commands, its icon, and the notes and files on its timeline, each test
 * placing a site through a fresh TestHost. Answers queued on host.Dialogs supply note text, file
 * paths and delete confirmations. Where no answer is queued, the command is expected to add
 * nothing.
 */
using System.IO;
using System.Linq;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Plugin.Cryo.ViewModels;
using Xunit;
using static Cryo.Tests.TestHost;

namespace Cryo.Tests
{
    public class SiteRecordTests
    {
        [Fact]
        public void SuccessIsFinalUntilResetToInconsistent()
        {
            var site = new TestHost().PlaceSite();

            site.SetSuccessCommand.Execute(null);

            // The newest timeline entry is at index 0. After Success, the Success and Failed
            // commands are hidden and editing is off, leaving only the reset offered.
            Assert.Equal("Status changed to 'Success'", ((SiteTimelineNoteViewModel)site.TimelineItems[0]).Note);
            Assert.False(site.SetSuccessVisible || site.SetFailedVisible || site.EditingEnabled);
            Assert.True(site.ResetStatusVisible);

            site.ResetStatusCommand.Execute(null);

            // Resetting goes to Inconsistent, not back to the earlier status, and brings back the
            // status commands and editing.
            Assert.Equal("Status changed to 'Inconsistent'", ((SiteTimelineNoteViewModel)site.TimelineItems[0]).Note);
            Assert.True(site.SetSuccessVisible && site.SetFailedVisible && site.EditingEnabled);
            Assert.False(site.ResetStatusVisible);
        }

        [Fact]
        public void TheOfflineViewerAllowsNotesButNoStatusChanges()
        {
            var site = new TestHost(offlineViewer: true).PlaceSite();

            // In the offline viewer all three status commands are disabled, while adding notes
            // stays enabled.
            Assert.False(site.SetSuccessEnabled || site.SetFailedEnabled || site.ResetStatusEnabled);
            Assert.True(site.AddNoteEnabled);
        }

        [Fact]
        public void IconFollowsPositionsAndStatus()
        {
            var host = new TestHost();
            var site = host.PlaceSite();
            var icon = host.Icon();
            // The icon goes gray with no positions, orange once the eucentric position is set,
            // green once the lamella is set too, and red after the site is marked failed.
            Assert.Equal("stage_gray", icon.IconTemplate);

            site.SetStageAsEucentricCommand.Execute(null);
            Assert.Equal("stage_orange", icon.IconTemplate);
            site.SetStageAsLamellaCommand.Execute(null);
            Assert.Equal("stage_green", icon.IconTemplate);
            site.SetFailedCommand.Execute(null);
            Assert.Equal("stage_red", icon.IconTemplate);
        }

        [Fact]
        public void NotesAreAddedOnOkOnlyAndEdited()
        {
            var host = new TestHost();
            var site = host.PlaceSite();

            host.Dialogs.Answer(MessageDialog.Result.Ok, "first note");
            site.AddNoteCommand.Execute(null);
            // Only the first call has an answer queued, so the second adds nothing and exactly one
            // note exists.
            site.AddNoteCommand.Execute(null);

            var note = (SiteTimelineNoteViewModel)site.TimelineItems.Single();
            Assert.Equal("first note", note.Note);
            host.Dialogs.Answer(MessageDialog.Result.Ok, "edited");
            // The note's action command asks for the text again and stores the new answer.
            note.ActionCommand.Execute(null);
            Assert.Equal("edited", note.Note);
        }

        [Fact]
        public void AttachedFilesAreCopiedIntoTheProjectAndDeletedOnYesOnly()
        {
            var host = new TestHost();
            var site = host.PlaceSite();
            string file = Path.GetTempFileName();
            host.Dialogs.Answer(MessageDialog.Result.Ok, file);
            // The second path names a file that does not exist; it must add nothing, leaving a
            // single timeline item.
            host.Dialogs.Answer(MessageDialog.Result.Ok, file + ".missing");

            site.AddFileCommand.Execute(null);
            site.AddFileCommand.Execute(null);

            var attached = (SiteTimelineFileViewModel)site.TimelineItems.Single();
            // The attachment is kept as a copy under the project folder, at PathInProject relative
            // to FileSystemLocation.
            string copy = Path.Combine(host.Application.CurrentProject.FileSystemLocation, attached.PathInProject);
            Assert.True(File.Exists(copy));
            host.Dialogs.Answer(MessageDialog.Result.No);
            // Answering No keeps both the entry and the copied file; Yes then removes the entry
            // and deletes the copy.
            attached.DeleteCommand.Execute(null);
            Assert.Single(site.TimelineItems);
            Assert.True(File.Exists(copy));
            host.Dialogs.Answer(MessageDialog.Result.Yes);
            site.TimelineItems[0].DeleteCommand.Execute(null);
            Assert.Empty(site.TimelineItems);
            Assert.False(File.Exists(copy));
        }

        [Fact]
        public void ViewingAFileThatIsGoneShowsAnError()
        {
            var host = new TestHost();
            var site = host.PlaceSite();
            host.Dialogs.Answer(MessageDialog.Result.Ok, Path.GetTempFileName());
            site.AddFileCommand.Execute(null);
            var attached = (SiteTimelineFileViewModel)site.TimelineItems.Single();
            // Deletes the project copy, not the temp file it came from, so opening the attachment
            // must fail.
            File.Delete(Path.Combine(host.Application.CurrentProject.FileSystemLocation, attached.PathInProject));

            attached.ActionCommand.Execute(null);

            Assert.StartsWith("Error 'Error': Failed to open file", host.LastShown);
        }
    }
}
