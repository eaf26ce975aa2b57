/*
 * Holds a progress entry with a name, a status text and a success flag, each raising change
 * notifications. Progress starts at -1 and can only be changed from inside the class.
 * ProgressChanged fires only when Set reports a real change.
 */
using System;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using SoldeNiaTools.Extras.Communicators;
using SoldeNiaTools.Models;

public sealed class ProgressItem : ObservableObject
{
    private string? status;
    private string? name;
    private bool succeeded;

    public event EventHandler<double>? ProgressChanged;

    public string? Status
    {
        get => status;
        set
        {
            _ = Set(nameof(Status), ref status, value);
        }
    }

    public string? Name
    {
        get => name;
        set
        {
            _ = Set(nameof(Name), ref name, value);
        }
    }

    public double Progress
    {
        get => progress;
        private set
        {
            if (Set(nameof(Progress), ref progress, value))
            {
                ProgressChanged?.Invoke(this, value);
            }
        }
    }

    private double progress = -1;

    public bool Succeeded
    {
        get => succeeded;
        set
        {
            _ = Set(nameof(Succeeded), ref succeeded, value);
        }
    }

    public ProgressItem(string name)
    {
        // Writes the field directly, so no change notification is raised for the initial name.
        this.name = name;
    }
}
