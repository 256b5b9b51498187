/*
 * Wraps a delegate as a WPF ICommand that can always execute; the parameterless constructor adapts
 * its Action by discarding the command parameter.
 */
using System;
using System.Windows.Input;

namespace Lanrotor.App.Mvvm;

/// <summary>Befehl aus einer Aktion, mit oder ohne Befehlsparameter.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action execute) : this(_ => execute()) { }

    public RelayCommand(Action<object?> execute) => _execute = execute;

    public event EventHandler? CanExecuteChanged
    {
        // Handlers go to CommandManager.RequerySuggested, so WPF re-queries CanExecute on its own
        // input cues.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
