/*
 * Numbers four setup steps 1 to 4; SetupTheme.StepEyebrow maps each to its label.
 */
namespace LorriNix.Setup;

internal enum SetupStep
{
    Access = 1,
    License = 2,
    Games = 3,
    Ready = 4,
}
