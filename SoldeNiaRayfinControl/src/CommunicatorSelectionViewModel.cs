/*
 * Keeps the connection the user picked and the connection actually in use in step. A command
 * applies the bound index to the selectable communicator, and any communicator that reports a new
 * connection takes over both the index and the link in use. The constructor subscribes to the
 * connection event of each communicator already in the list, so the list has to be filled before
 * this view model is built.
 */
using SoldeNiaTools.Messaging.Interfaces;
using SoldeNiaTools.Extras.Messaging.Interfaces;
using SoldeNiaTools.Settings.Interfaces;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;
using System.Linq;
using System;
using SoldeNiaTools.Settings;
using SoldeNiaTools.Communicators.Interfaces;
using SoldeNiaRayfinControl.Models;
using SoldeNiaTools.Messaging.Models;

public sealed partial class CommunicatorSelectionViewModel : ObservableObject, INotifier
{
    /// <summary>
    /// Position in Communicators; SelectionChanged indexes the list with it, so it must be in range
    /// when the command runs.
    /// </summary>
    private int selectedIndex;
    private RelayCommand? selectionChangedCmd;
    private SelectionState state;

    public event EventHandler<NotifyEventArgs>? Notify;

    public SelectableCommunicator Communicator { get; private set; }

    public IReadOnlyList<ICommunicator> Communicators => Communicator.Communicators;

    [Savable]
    public int SelectedIndex
    {
        get => selectedIndex;
        set => Set(nameof(SelectedIndex), ref selectedIndex, value);
    }

    /// <summary>
    /// Created on first access and reused after that.
    /// </summary>
    public RelayCommand SelectionChangedCmd => selectionChangedCmd ??= new RelayCommand(SelectionChanged);

    public CommunicatorSelectionViewModel(SelectableCommunicator communicator, ISettingsService settingsService, IDialogService dialogService, IHelpService helpService)
    {
        Communicator = communicator;
        foreach (var receiver in Communicator.Communicators)
        {
            // Only a connection changes the selection; a disconnection is ignored in
            // DetermineDeviceBeingUsed.
            receiver.IsConnectedChanged += DetermineDeviceBeingUsed;
        }
    }

    /// <summary>
    /// The link at SelectedIndex becomes the one in use.
    /// </summary>
    private void SelectionChanged()
    {
        Communicator.Selected = Communicators[SelectedIndex];
        state = SelectionState.ByUser;
    }

    /// <summary>
    /// A link that connects becomes the one in use, and the selection follows it.
    /// </summary>
    private void DetermineDeviceBeingUsed(object? sender, bool isConnected)
    {
        if (isConnected)
        {
            // IndexOf gives -1 when the sender is not in the list.
            SelectedIndex = Communicators.ToList().IndexOf((ICommunicator)sender);
            Communicator.Selected = (ICommunicator)sender;
            state = SelectionState.ByConnection;
        }
    }
}
