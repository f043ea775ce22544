/*
 * Gives a page two hooks around the shell closing: a cancellable one before it closes and one
 * after.
 */
namespace LorriNix.Setup;

using System.ComponentModel;

internal interface ISetupShellPage
{
    void OnShellClosing(CancelEventArgs e);

    void OnShellClosed();
}
