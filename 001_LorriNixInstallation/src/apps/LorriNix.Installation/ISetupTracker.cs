namespace LorriNix.Installation;

public enum SetupStage
{
    Launch, SignIn, SessionReuse, ReleaseCheck, Preparation, InterruptedRecovery, Download,
    Verification, Extraction, Promotion, Shortcut, Companions, Registration, StateFiles,
    AdministratorStep, NetworkConfiguration, HubSessionHandoff, OpenHub, Report, Unexpected
}
