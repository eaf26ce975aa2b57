// Stand-in for the maker's service interfaces, which the front end implements and hands to the view models.
using System;
using System.Windows;
using SoldeNiaTools.Messaging.Models;

namespace SoldeNiaTools.Extras.Messaging.Interfaces
{
    public interface IDialogService
    {
        MessageBoxResult ShowDialog(string message, string caption, MessageBoxButton buttons);
    }

    public interface IHelpService
    {
    }
}

namespace SoldeNiaTools.Settings.Interfaces
{
    public interface ISettingsService
    {
    }
}

namespace SoldeNiaTools.Interfaces
{
    public interface IDispatcher
    {
        /// <summary>Runs the action on the front end's thread.</summary>
        void Invoke(Action action);
    }
}

namespace SoldeNiaTools.Messaging.Interfaces
{
    public interface INotifier
    {
        event EventHandler<NotifyEventArgs> Notify;
    }
}
