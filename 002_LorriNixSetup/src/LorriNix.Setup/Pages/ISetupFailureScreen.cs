/*
 * Declares a single method through which a screen shows an exception that setup did not
 * anticipate.
 */
namespace LorriNix.Setup;

internal interface ISetupFailureScreen
{
    void ShowUnexpectedFailure(Exception exception);
}
