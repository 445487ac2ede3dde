// Stand-in for the host application's view-model base classes, logging and static service access.
using System;
using System.ComponentModel;
using System.Windows.Input;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Plugin.SEM.Interoperability;

namespace Maps.Plugins.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>A command that runs an action; it can execute until SetCanExecute says otherwise.</summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private bool canExecute = true;

        public RelayCommand(Action<object> execute)
        {
            this.execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => canExecute;

        public void Execute(object parameter) => execute(parameter);

        public void SetCanExecute(bool value)
        {
            canExecute = value;
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Base of the panel the host shows for an annotation layer.</summary>
    public class AnnotationViewModel : ViewModelBase
    {
        public AnnotationViewModel(IServiceLocator serviceLocator, ISemManager semManager)
        {
        }

        public IAnnotationLayer CurrentLayer { get; set; }
    }
}

namespace Maps.Logging
{
    public static class Log
    {
        public static void WriteException(string message, string category, string source, Exception exception)
        {
            Console.Error.WriteLine("[{0}] {1}: {2} ({3})", category, source, message, exception.Message);
        }
    }
}

namespace Maps.Common.Services
{
    /// <summary>Static access to the services of the locator the host sets.</summary>
    public static class MapsServices
    {
        public static IServiceLocator Locator { get; set; }

        public static T GetService<T>() => Locator.GetService<T>();
    }
}
