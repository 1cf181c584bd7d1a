/*
 * Contracts for dialogs owned by a window. IMessageHelper shows a message or a question.
 * IMessageBox is a window view model with content, title and mode, and IMainWindow adds nothing to
 * IWindowViewModel.
 */
using Calabash.UI.Common;
using System.Windows;

namespace bgm.Abstract
{
    public interface IMessageHelper
    {
        /// <summary>
        /// OK when the user clicks OK.
        /// </summary>
        MessageBoxResult ShowQuestion(Window owner, string content, string title);
        void ShowMessage(Window owner, string content, string title);
    }

    public interface IMainWindow : IWindowViewModel
    {
    }

    public interface IMessageBox : IWindowViewModel
    {
        string Content { get; set; }
        string Title { get; set; }
        /// <summary>0 message, 1 question.</summary>
        int Mode { get; set; }
    }
}
