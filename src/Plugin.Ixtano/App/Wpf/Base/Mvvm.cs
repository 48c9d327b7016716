/*
 * Minimal MVVM plumbing. A model exposes a Close action, a view model wraps the model, and
 * MvvmFactory joins both to a WPF window. The factory makes Close queue the window's closing on
 * its dispatcher, so a model can call it from any thread.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Plugin.Ixtano.App.Wpf.Base
{
    public abstract class ModelBase
    {
        /// <summary>
        /// Закрыть окно модели
        /// </summary>
        public Action Close { get; set; }
    }

    public abstract class ViewModelBase<TModel> where TModel : ModelBase
    {
        public TModel Model { get; set; }
    }

    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute) => _execute = execute;

        /// <summary>
        /// CanExecute always returns true, so the event is never raised and handlers are simply
        /// discarded.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }

    public static class MvvmFactory
    {
        public static Window CreateWindow<TModel>(TModel model, ViewModelBase<TModel> viewModel, Window view) where TModel : ModelBase
        {
            viewModel.Model = model;
            model.Close = () => view.Dispatcher.BeginInvoke(new Action(view.Close));
            view.DataContext = viewModel;
            return view;
        }
    }
}
