/*
 * Names the setup stages from Launch to Report, with Unexpected last; Launch is zero, so it is the
 * default value.
 */
namespace LorriNix.Installation;

public enum SetupStage
{
    Launch, SignIn, SessionReuse, ReleaseCheck, OfferCheck, Preparation, InterruptedRecovery, Download,
    Hashing, AppxSignature, Verification, Extraction, Promotion, Shortcut, Companions, Registration, StateFiles,
    AdministratorStep, NetworkConfiguration, HubSessionHandoff, OpenHub, Report, Unexpected
}
