// Stand-in for the host application's plug-in surface: the interfaces, enums and messages it hands to plug-ins.
using System;
using System.Collections.Generic;
using Maps.Common.VectorGraphics;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.EventAggregatorTypes
{
    /// <summary>Asks the host to import Leica data; the host does the import.</summary>
    public class LeicaDataImportPrompt
    {
        public LeicaDataImportPrompt(string defaultDirectory)
        {
            DefaultDirectory = defaultDirectory;
        }

        public string DefaultDirectory { get; }
    }
}

namespace Maps.Common.VectorGraphics
{
    public interface ILayerGroup
    {
    }
}

namespace Maps.Plugins.ViewModels.Messaging
{
    public interface IEventAggregator
    {
        void PublishOnCurrentThread(object message);
    }
}

namespace Maps.Licensing.Interfaces
{
    public enum LicenseOptionName { Cryo }

    public interface ILicense
    {
        bool IsActivated { get; }
    }

    public interface ILicenseService
    {
        ILicense GetLicense(LicenseOptionName option);
    }
}

namespace Maps.Plugins.Interfaces
{
    public interface IServiceLocator
    {
        T GetService<T>();
    }

    public interface IPluginDescriptor
    {
        string Name { get; }
    }

    public interface ILayer
    {
        Guid Guid { get; }
    }

    public interface IAnnotationLayer : ILayer
    {
        Position Origin { get; set; }
        System.Drawing.Color Color { get; set; }
        IAnnotationManager AnnotationManager { get; }
    }

    /// <summary>Builds what the host shows for an annotation layer: its panel and its icon.</summary>
    public interface IAnnotationManager
    {
        object CreateViewModel(IAnnotationLayer layer);
        object CreateIconViewModel(IAnnotationLayer layer);
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    public interface IProject
    {
        string FileSystemLocation { get; }
    }

    public interface IApplicationService
    {
        IProject CurrentProject { get; }
        event EventHandler CurrentProjectChanged;
        bool IsOfflineViewer { get; }
    }

    public interface ISystemLockService
    {
        bool IsLocked { get; }
        event EventHandler IsLockedChanged;
    }

    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
    }

    public interface ISelectionService
    {
        ILayer CurrentLayer { get; }
        void SelectLayer(ILayer layer);
    }

    public interface ILayersManagerService
    {
        ILayerGroup FindParent(Guid layer);
        IEnumerable<ILayerGroup> GetRootLayerGroups();
        IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup parentGroup, Position position, Angle rotation, Length width, Length height, IAnnotationManager annotationManager);
    }

    public interface IDataStoreResult
    {
        string PathInProject { get; }
    }

    public interface IDataStorageService
    {
        IDataStoreResult StoreFileForLayer(string file, Guid layer, IPluginDescriptor plugin, bool move);
        bool DeleteFileFromLayer(Guid layer, string pathInProject);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService
{
    public interface IProgressDialog
    {
        bool IsCancelVisible { set; }
        void ShowDialog();
        void Close();
    }

    public interface IDialogFactoryService
    {
        IProgressDialog CreateProgressDialog(string title, string text);
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs
{
    public static class MessageDialog
    {
        public enum ButtonPreset { Ok, OK = Ok, OkCancel, YesNo, YesNoCancel }
        public enum DialogIcon { None, Information, Warning, Error, Critical, Help }
        public enum Result { Ok, Success = Ok, Cancel, Yes, No }
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogService
{
    public interface IDialogService
    {
        MessageDialog.Result ShowMessage(string title, string text, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon icon);
        void ShowUnexpectedError(string text);
        ColorPromptResults PromptForColor(System.Windows.Media.Color initialColor);
        DirectoryPromptResults PromptForDirectory(string initialDirectory, string description, bool showNewFolderButton, Environment.SpecialFolder rootFolder);
        StringPromptResults PromptForString(string title, string text, string initialValue, bool isPassword, int width, int height, bool multiline);
        FilePromptResults PromptForOpenFile(string title, string initialDirectory, string fileName, string filter, string defaultExtension);
        void ShowCustomContentDialog(string title, object content, bool modal);
    }

    public class ColorPromptResults
    {
        public MessageDialog.Result Result { get; set; }
        public System.Windows.Media.Color Color { get; set; }
    }

    public class DirectoryPromptResults
    {
        public MessageDialog.Result Result { get; set; }
        public string SelectedPath { get; set; }
    }

    public class StringPromptResults
    {
        public MessageDialog.Result Result { get; set; }
        public string Value { get; set; }
    }

    public class FilePromptResults
    {
        public MessageDialog.Result Result { get; set; }
        public string SelectedFilename { get; set; }
    }
}

namespace Maps.Plugins.ViewModels.Interfaces
{
    public enum ApplySettingsResult { Successful, RebootRequired }

    /// <summary>A settings page: the host imports the settings when it opens the page and applies them on OK.</summary>
    public interface ISettings
    {
        ApplySettingsResult Apply();
        void ImportSettings();
    }
}
